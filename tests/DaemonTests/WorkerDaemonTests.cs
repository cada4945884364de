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
        protected override string ResetPosition => "reset_position";

        [Fact]
        public void BlackbodyConnectsTheFirstRailAndReportsItsRanges()
        {
            foreach (IDevice rail in DeviceRetriever.Instance)
            {
                rail.Disconnect();
            }
            string bb = Open("BlackBody", new { serialNumber = "BB-1" });
            Assert.Equal(new[] { true, false }, DeviceRetriever.Instance.Select(rail => rail.IsConnected));
            JsonElement info = Ok(Execute(bb, "get_info"));
            Assert.Equal("BB-1", info.GetProperty("serial").GetString());
            Assert.Equal("[5 - 150]", info.GetProperty("absolute-range").GetString());
            Assert.Equal("[-15 - 100]", info.GetProperty("differential-range").GetString());
            Ok(Close(bb));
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
            Assert.False(DeviceRetriever.Instance[1].IsConnected);
        }
    }

    public class DeviceDaemonTests : DaemonContract
    {
        public DeviceDaemonTests() : base((stream, log) => new DeviceDaemon.Modules.Daemon(stream, stream, log).Run)
        {
        }

        protected override string StopEmitter => "stop_emiter";
        protected override string ResetPosition => "reset_poisition";
    }
}
