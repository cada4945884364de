/*
 * Starts the Simpac server executable under mono as a child process, on a loopback port picked by
 * FreePort, and kills it on Dispose. Each instance is a new process, so chamber state starts over
 * for each test that creates one. RelayInPieces puts a second listener in front of that server: it
 * forwards a request byte by byte up to and including a carriage return (0x0D). It then reads the
 * server's whole reply and passes it on split into two writes, so a client has to rebuild one
 * reply from several reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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
            // The constructor returns only after the server has written a line to its stdout, and
            // tests connect to Port right after construction.
            process.StandardOutput.ReadLine();
        }

        /* Relays each request to the stand-in and hands its reply back in two pieces, a moment apart, as TCP may. */
        public int RelayInPieces()
        {
            // Port 0 lets the OS choose the relay's port, which the method returns for the test to
            // open a chamber against.
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (var daemon = relay.AcceptTcpClient())
                    using (var chamber = new TcpClient("127.0.0.1", Port))
                    {
                        // The loop writes the 0x0D byte before it stops, so the server receives
                        // the whole request including its terminator.
                        for (int b = 0; b != 0x0D;)
                        {
                            b = daemon.GetStream().ReadByte();
                            chamber.GetStream().WriteByte((byte)b);
                        }
                        var reply = new MemoryStream();
                        // CopyTo returns only when the server closes its side, so each relayed
                        // connection carries exactly one request and one reply.
                        chamber.GetStream().CopyTo(reply);
                        // For a 10-byte reply, bytes 0 to 1 go out first and bytes 2 to 9 follow
                        // 100 ms later.
                        daemon.GetStream().Write(reply.ToArray(), 0, 2);
                        Thread.Sleep(100);
                        daemon.GetStream().Write(reply.ToArray(), 2, (int)reply.Length - 2);
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)relay.LocalEndpoint).Port;
        }

        /// <summary>
        /// The OS picks the port for a listener that is then stopped at once, so nothing listens
        /// there when the method returns; the refused-connection test depends on that.
        /// </summary>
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
