using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DaemonTests
{
    /* Runs the Simpac server stand-in under Mono on a free loopback port. */
    public sealed class ChamberServer : IDisposable
    {
        private readonly Process process;

        public int Port { get; }

        public ChamberServer()
        {
            Port = FreePort();
            process = Process.Start(new ProcessStartInfo("mono", $"\"{FrameClient.ExePath("SimpacServer.exe")}\" {Port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            process.StandardOutput.ReadLine();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
