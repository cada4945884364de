/*
 * Binds the shared DaemonContract tests to each program's Daemon class, which runs in process on
 * the shared stream. The worker subclass passes a camera port of 22 and a second set_nuc argument
 * of 1, and uses the stop_emitter spelling. It also adds tests for blackbody rail handling,
 * platform speed, close_all and camera snapshots, checking the rails through the DeviceRetriever
 * singleton that the daemon uses. The device subclass only supplies its own spelling, camera
 * parameters and set_nuc arguments.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Inframet.RP2NUC.API;
using Xunit;
using static DaemonTests.FrameClient;

namespace DaemonTests
{
    public class WorkerDaemonTests : DaemonContract
    {
        public WorkerDaemonTests() : base((stream, log) => new WorkerDaemon.Modules.Daemon(stream, stream, log).Run)
        {
        }

        protected override string StopEmitter => "stop_emitter";
        protected override object Camera => new { ip = "127.0.0.1", username = "camera", password = "bidentifier", port = 22 };
        protected override object[] SetNuc(int index) => new[] { P("int", index), P("int", 1) };

        [Fact]
        public void BlackbodyConnectsTheFirstRailAndReportsItsRanges()
        {
            // The rails belong to a singleton that lives for the whole process, so they are
            // disconnected first in case an earlier test left them connected.
            foreach (IDevice rail in DeviceRetriever.Instance)
            {
                rail.Disconnect();
            }
            string bb = Open("BlackBody", new { serialNumber = "BB-1" });
            // Opening the blackbody connects only the first rail, RAIL-1, and RAIL-2 stays
            // disconnected.
            Assert.Equal(new[] { true, false }, DeviceRetriever.Instance.Select(rail => rail.IsConnected));
            JsonElement info = Ok(Execute(bb, "get_info"));
            Assert.Equal("BB-1", info.GetProperty("serial").GetString());
            Assert.Equal("[5 - 150]", info.GetProperty("absolute-range").GetString());
            Assert.Equal("[-15 - 100]", info.GetProperty("differential-range").GetString());
            Ok(Close(bb));
            // Closing the blackbody disconnects that rail again.
            Assert.False(DeviceRetriever.Instance[0].IsConnected);
        }

        [Fact]
        public void MotorRailSetsItsPlatformSpeed()
        {
            string rail = Open("MotorRail", new { serialNumber = "RAIL-2" });
            Ok(Execute(rail, "set_platform_speed", P("int", 2)));
            Assert.Equal(2, Ok(Execute(rail, "get_info")).GetProperty("platform-speed").GetInt32());
            Ok(Close(rail));
        }

        [Fact]
        public void CloseAllClosesEveryOpenDevice()
        {
            string bb = Open("BlackBody", new { serialNumber = "BB-1" });
            string rail = Open("MotorRail", new { serialNumber = "RAIL-2" });
            Ok(daemon.Request("close_all"));
            Assert.Equal("Invalid device reference", Error(Execute(bb, "get_info")));
            Assert.Equal("Invalid device reference", Error(Close(rail)));
            // close_all also disconnects RAIL-2, which was opened as a motor rail.
            Assert.False(DeviceRetriever.Instance[1].IsConnected);
        }

        [Fact]
        public void CameraCleansEccAndDownloadsItsNewestSnapshotAndItsNucTableList()
        {
            string camera = Open("BidentifierMwir", Camera);
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();
            Ok(Execute(camera, "download_snapshot", P("string", first)));
            Ok(Execute(camera, "download_snapshot", P("string", second)));
            // Each snapshot is a binary PGM image of 64 by 48 pixels. Two downloads in a row must
            // differ, so each call fetches the newest snapshot.
            Assert.StartsWith("P5\n64 48\n", File.ReadAllText(second));
            Assert.NotEqual(File.ReadAllBytes(first), File.ReadAllBytes(second));
            Ok(Execute(camera, "clean_ecc"));
            Ok(Execute(camera, "save_nuc", P("int", 2)));
            Ok(Execute(camera, "download_nuc", P("string", first), P("int", 2)));
            // The table saved after clean_ecc must report zero ECC faults.
            Assert.Contains("ecc-faults=0\n", File.ReadAllText(first));
            Ok(Execute(camera, "set_nuc", SetNuc(2)));
            Ok(Execute(camera, "download_nuc_table", P("string", first)));
            // After set_nuc with the arguments 2 and 1, the table list must contain a line that
            // begins with 2,1,.
            Assert.Contains("\n2,1,", File.ReadAllText(first));
            Ok(Close(camera));
        }
    }

    public class DeviceDaemonTests : DaemonContract
    {
        public DeviceDaemonTests() : base((stream, log) => new DeviceDaemon.Modules.Daemon(stream, stream, log).Run)
        {
        }

        /// <summary>
        /// The device daemon spells the stop command stop_emiter, opens the camera without a port,
        /// and takes a single set_nuc argument.
        /// </summary>
        protected override string StopEmitter => "stop_emiter";
        protected override object Camera => new { ip = "127.0.0.1", username = "camera", password = "bidentifier" };
        protected override object[] SetNuc(int index) => new[] { P("int", index) };
    }
}
