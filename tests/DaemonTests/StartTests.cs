/*
 * Runs each built daemon executable under mono, first with no arguments and then with a log path.
 * With no arguments it must exit with a nonzero code and print the usage text on stderr. With a
 * log path it must answer a close for an unknown reference, once with the frame sent whole and
 * once with its length split into single bytes.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;
using static DaemonTests.FrameClient;

namespace DaemonTests
{
    public class StartTests
    {
        [Theory]
        [InlineData("WorkerDaemon.exe")]
        [InlineData("DeviceDaemon.exe")]
        public void StartsOnlyWithALogPathThenServesFrames(string exe)
        {
            Process usage = Process.Start(new ProcessStartInfo("mono", $"\"{ExePath(exe)}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            string error = usage.StandardError.ReadToEnd();
            usage.WaitForExit();
            Assert.NotEqual(0, usage.ExitCode);
            // Both executables are expected to print this same usage text, which names
            // WorkerDaemon.exe.
            Assert.Contains("Not enough input args. Usage: WorkerDaemon.exe <log-file-path>", error);

            using (FrameClient daemon = Mono(exe))
            {
                JsonElement response = daemon.Request("close", P("string", "nothing-open"));
                Assert.Equal("error", response.GetProperty("status").GetString());
                Assert.Equal("Invalid device reference", response.GetProperty("error").GetString());
                // From here on the length bytes arrive one at a time, so the daemon must wait for
                // all four before it reads the body.
                daemon.SplitsLength = true;
                Assert.Equal("Invalid device reference", daemon.Request("close", P("string", "nothing-open")).GetProperty("error").GetString());
            }
        }
    }
}
