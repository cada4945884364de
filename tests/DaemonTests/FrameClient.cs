/*
 * A test client that speaks the daemons' framing: each message is a 4-byte big-endian length
 * followed by that many bytes of UTF-8 JSON. Request sends one framed request and blocks until it
 * has read one framed reply. InProcess connects over a loopback TCP pair to a daemon running on a
 * thread, and Mono uses the stdin and stdout of a child process. Each factory also supplies the
 * close action that Dispose runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace DaemonTests
{
    /* Talks to a daemon as the test-bench controller does: length-prefixed JSON frames. */
    public sealed class FrameClient : IDisposable
    {
        private readonly Stream toDaemon;
        private readonly Stream fromDaemon;
        private readonly Action close;

        private FrameClient(Stream toDaemon, Stream fromDaemon, Action close)
        {
            this.toDaemon = toDaemon;
            this.fromDaemon = fromDaemon;
            this.close = close;
        }

        /* Runs a daemon in this process on a loopback socket that serves as its stdin and stdout. */
        public static FrameClient InProcess(Func<Stream, string, Action> createDaemon)
        {
            // Connecting to its own listener gives a connected socket pair. The listener is
            // stopped after one accept because only that one connection is used.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = listener.AcceptTcpClient();
            listener.Stop();
            // The daemon gets the same server-side stream for input and output, the way a program
            // gets stdin and stdout.
            Action run = createDaemon(server.GetStream(), Path.GetTempFileName());
            var thread = new Thread(() => run()) { IsBackground = true };
            thread.Start();
            return new FrameClient(client.GetStream(), client.GetStream(), () =>
            {
                // Closing the client ends the daemon's input, so its loop can end. The join waits
                // up to 10 seconds and then returns regardless.
                client.Close();
                thread.Join(10000);
                server.Close();
            });
        }

        /* Starts a built daemon under Mono with a log path. */
        public static FrameClient Mono(string exe)
        {
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{ExePath(exe)}\" \"{Path.GetTempFileName()}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            return new FrameClient(process.StandardInput.BaseStream, process.StandardOutput.BaseStream, () =>
            {
                // Closing stdin is the end-of-input signal, and the exit wait gives up after 10
                // seconds.
                process.StandardInput.Close();
                process.WaitForExit(10000);
            });
        }

        /* Whether a request's length goes out a byte at a time, a moment apart, as a pipe may deliver it. */
        public bool SplitsLength { get; set; }

        public static string ExePath(string exe)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
        }

        public static object P(string type, object value)
        {
            return new { type, value };
        }

        public JsonElement Request(string name, params object[] parameters)
        {
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { id = "1", type = "request", data = new { name, @params = parameters } });
            // BitConverter gives host order, and the reverse makes it big-endian on a
            // little-endian host: a 300-byte body becomes 00 00 01 2C.
            byte[] length = BitConverter.GetBytes(body.Length);
            Array.Reverse(length);
            byte[] frame = length.Concat(body).ToArray();
            int sent = 0;
            // With SplitsLength set, the four length bytes go out one per write with 100 ms
            // pauses, and sent reaches 4. Otherwise sent stays 0 and the whole frame goes out in
            // one write.
            for (; SplitsLength && sent < length.Length; sent++)
            {
                toDaemon.Write(frame, sent, 1);
                toDaemon.Flush();
                Thread.Sleep(100);
            }
            toDaemon.Write(frame, sent, frame.Length - sent);
            toDaemon.Flush();
            byte[] header = ReadFully(4);
            // The length header is turned back into host order before ToInt32 reads it.
            Array.Reverse(header);
            return JsonDocument.Parse(ReadFully(BitConverter.ToInt32(header, 0))).RootElement;
        }

        private byte[] ReadFully(int count)
        {
            var buffer = new byte[count];
            // Read may return fewer bytes than asked, so the loop keeps going until count bytes
            // are in. A return of 0 means the daemon closed its output.
            for (int offset = 0, read; offset < count; offset += read)
            {
                read = fromDaemon.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException("The daemon closed its output");
                }
            }
            return buffer;
        }

        public void Dispose()
        {
            close();
        }
    }
}
