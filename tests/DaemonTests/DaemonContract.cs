/*
 * A test suite shared by both daemon programs. Each derived class passes a factory that builds its
 * program's Daemon around one stream and a log path, and FrameClient.InProcess runs it on a
 * background thread. The constructor first sets the serial-number environment variables that the
 * device stubs read and a comma-decimal culture, then starts the daemon. Each test sends open,
 * execute and close requests and checks the status, data and error fields of the JSON replies.
 * Parallel runs are turned off for the assembly because these settings and the rail singleton
 * belong to the whole process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Xunit;
using static DaemonTests.FrameClient;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaemonTests
{
    /* The jobs that both programs share, run against each program's Daemon as its Program starts it. */
    public abstract class DaemonContract : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test talks to a daemon of its own,
        /// which Dispose shuts down.
        /// </summary>
        protected readonly FrameClient daemon;

        /// <summary>
        /// The factory receives the stream the daemon both reads and writes, plus a temporary log
        /// file path. It returns the daemon's loop, which FrameClient runs on a thread.
        /// </summary>
        protected DaemonContract(Func<Stream, string, Action> createDaemon)
        {
            Environment.SetEnvironmentVariable("INFRAMET_BLACKBODIES", "BB-1");
            // The rail stub adds rails in this order, so RAIL-1 is index 0 and RAIL-2 is index 1
            // of DeviceRetriever.Instance; the worker tests rely on that.
            Environment.SetEnvironmentVariable("INFRAMET_RAILS", "RAIL-1,RAIL-2");
            // The default culture is set before the daemon thread starts, so that thread also uses
            // the comma decimal separator.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE"); // a host whose decimal separator is a comma
            daemon = InProcess(createDaemon);
        }

        /// <summary>
        /// The command that stops the blackbody emitter has a different spelling in each program.
        /// </summary>
        protected abstract string StopEmitter { get; }
        /// <summary>
        /// Creation parameters for opening the camera; the programs differ in whether a port is
        /// given.
        /// </summary>
        protected abstract object Camera { get; }
        /// <summary>
        /// Arguments for set_nuc, whose count differs between the programs.
        /// </summary>
        protected abstract object[] SetNuc(int index);

        public void Dispose()
        {
            daemon.Dispose();
        }

        protected static JsonElement Ok(JsonElement response)
        {
            // The error property is read even when the status is success, so every reply must
            // carry an "error" property or GetProperty throws.
            Assert.True("success" == response.GetProperty("status").GetString(), response.GetProperty("error").GetString());
            return response.GetProperty("data");
        }

        protected static string Error(JsonElement response)
        {
            Assert.Equal("error", response.GetProperty("status").GetString());
            return response.GetProperty("error").GetString();
        }

        /// <summary>
        /// Returns the raw reply so that tests can check failures; Open is for cases that must
        /// succeed.
        /// </summary>
        protected JsonElement OpenRequest(string deviceType, object creationParams)
        {
            return daemon.Request("open", P("string", deviceType), P("dict", creationParams));
        }

        /// <summary>
        /// Requires both a successful reply and a "created" status. It returns the reference id
        /// that later execute and close requests use.
        /// </summary>
        protected string Open(string deviceType, object creationParams)
        {
            JsonElement data = Ok(OpenRequest(deviceType, creationParams));
            Assert.Equal("created", data.GetProperty("status").GetString());
            return data.GetProperty("reference_id").GetString();
        }

        protected JsonElement Close(string reference)
        {
            return daemon.Request("close", P("string", reference));
        }

        /// <summary>
        /// Each argument is already a typed P value, and together they go as one "list" parameter
        /// after the reference and the command name.
        /// </summary>
        protected JsonElement Execute(string reference, string command, params object[] args)
        {
            return daemon.Request("execute", P("string", reference), P("string", command), P("list", args));
        }

        /// <summary>
        /// Runs a command without arguments and reads one float field from its data, for example
        /// "temperature" from get_emiter_temperature.
        /// </summary>
        protected float Read(string reference, string command, string key)
        {
            return Ok(Execute(reference, command)).GetProperty(key).GetSingle();
        }

        [Fact]
        public void OpenAndCloseADevice()
        {
            string bb = Open("BlackBody", new { serialNumber = "BB-1" });
            JsonElement closed = Ok(Close(bb));
            Assert.Equal(bb, closed.GetProperty("reference_id").GetString());
            Assert.Equal("closed", closed.GetProperty("status").GetString());
            // A reference that has been closed is unknown to the daemon, so closing it again gives
            // the same error as a reference that never existed.
            Assert.Equal("Invalid device reference", Error(Close(bb)));
        }

        [Fact]
        public void OpenRefusesWhatItCannotCreate()
        {
            Assert.Contains("Unsupported device type: Oven", Error(OpenRequest("Oven", new { })));
            // The creation parameters have "serial" instead of "serialNumber", and the error must
            // name the missing key.
            Assert.Contains("serialNumber", Error(OpenRequest("MotorRail", new { serial = "RAIL-1" })));
            Assert.Contains("Failed to find BB device with SN<BB-9>", Error(OpenRequest("BlackBody", new { serialNumber = "BB-9" })));
            Assert.Contains("Unknown command: reboot", Error(daemon.Request("reboot")));
        }

        [Fact]
        public void ExecuteRefusesBadReferencesCommandsAndParameters()
        {
            string rail = Open("MotorRail", new { serialNumber = "RAIL-2" });
            Assert.Equal("Invalid device reference", Error(Execute("no-such-device", "get_position")));
            Assert.Equal("Unsupported command: fly", Error(Execute(rail, "fly")));
            // The argument count is checked before the types, and the type error names the .NET
            // types Single and String.
            Assert.Equal("Expected 1 parameters, got 0", Error(Execute(rail, "set_position")));
            Assert.Equal("Parameter 0 expected Single, got String", Error(Execute(rail, "set_position", P("string", "far"))));
            Ok(Close(rail));
        }

        [Fact]
        public void BlackbodyEmitterFollowsItsMode()
        {
            string bb = Open("BlackBody", new { serialNumber = "BB-1" });
            // The background temperature is read once at the start and serves as the base for the
            // differential and stopped cases.
            float background = Read(bb, "get_background_temperature", "temperature");
            Ok(Execute(bb, "set_abs_temperature", P("float", 60.5)));
            Assert.Equal(60.5f, Read(bb, "get_emiter_temperature", "temperature"));
            Ok(Execute(bb, "set_diff_temperature", P("float", 10)));
            // In differential mode the emitter follows the background: with a background of 22,
            // setting 10 must read back 32.
            Assert.Equal(background + 10, Read(bb, "get_emiter_temperature", "temperature"));
            Ok(Execute(bb, StopEmitter));
            // After the emitter stops, it reads back exactly the background temperature again.
            Assert.Equal(background, Read(bb, "get_emiter_temperature", "temperature"));
            Ok(Close(bb));
        }

        [Fact]
        public void BlackbodyChecksEachModeAgainstItsOwnRange()
        {
            string bb = Open("BlackBody", new { serialNumber = "BB-1" });
            // Each mode has its own range: absolute is [5 - 150] and differential is [-15 - 100].
            Assert.Contains("outside of the specified range [5 - 150]", Error(Execute(bb, "set_abs_temperature", P("float", -10))));
            Assert.Contains("outside of the specified range [-15 - 100]", Error(Execute(bb, "set_diff_temperature", P("float", 120))));
            // The value 120 is refused in differential mode but accepted in absolute mode, and -10
            // is the reverse. This shows that the range check follows the mode.
            Ok(Execute(bb, "set_abs_temperature", P("float", 120)));
            Ok(Execute(bb, "set_diff_temperature", P("float", -10)));
            Ok(Close(bb));
        }

        [Fact]
        public void MotorRailMovesResetsAndDescribesItself()
        {
            string rail = Open("MotorRail", new { serialNumber = "RAIL-2" });
            Ok(Execute(rail, "set_position", P("float", 250.5)));
            Assert.Equal(250.5f, Read(rail, "get_position", "position"));
            // 5000 lies beyond the stub rail's maximum of 1000, so the stub throws and the daemon
            // reports a failed move.
            Assert.Contains("Failed to move motor rail at position 5000", Error(Execute(rail, "set_position", P("float", 5000))));
            // The failed move leaves the earlier position of 250.5 unchanged.
            Assert.Equal(250.5f, Read(rail, "get_position", "position"));
            Ok(Execute(rail, "reset_position"));
            // Reset moves the stub rail to its calibration minimum, which is 0.
            Assert.Equal(0f, Read(rail, "get_position", "position"));
            JsonElement info = Ok(Execute(rail, "get_info"));
            Assert.Equal("RAIL-2", info.GetProperty("serial-number").GetString());
            // The expected text is spelled as the daemons report the millimetre unit.
            Assert.Equal("milimeter", info.GetProperty("calibration-unit").GetString());
            Assert.Equal(1000f, info.GetProperty("max-position").GetSingle());
            Ok(Close(rail));
        }

        [Fact]
        public void ClimateChamberStartsReportsAndStops()
        {
            using (var server = new ChamberServer())
            {
                string chamber = Open("ClimateChamber", new { ip = "127.0.0.1", port = server.Port });
                JsonElement info = Ok(Execute(chamber, "get_info"));
                Assert.Equal("Simpac stand-in chamber", info.GetProperty("system-type").GetString());
                Assert.Equal("SIM-0001", info.GetProperty("serial-number").GetString());
                Assert.Equal("Simpac stand-in 1.0", info.GetProperty("server-version").GetString());
                // start takes the target temperature and humidity, and get_status reads both
                // values back.
                Ok(Execute(chamber, "start", P("float", -20.5), P("float", 80)));
                Assert.Equal(-20.5f, Read(chamber, "get_status", "temperature"));
                Assert.Equal(80f, Read(chamber, "get_status", "humidity"));
                Ok(Execute(chamber, "stop"));
                Ok(Close(chamber));
                // A second chamber goes through the relay, so its replies arrive in two pieces.
                // The -20.5 set earlier is still reported because it is the same server process.
                string relayed = Open("ClimateChamber", new { ip = "127.0.0.1", port = server.RelayInPieces() });
                Assert.Equal("SIM-0001", Ok(Execute(relayed, "get_info")).GetProperty("serial-number").GetString());
                Assert.Equal(-20.5f, Read(relayed, "get_status", "temperature"));
                Ok(Close(relayed));
            }
        }

        [Fact]
        public void ClimateChamberRefusesARangeItCannotReachAndAnAbsentServer()
        {
            using (var server = new ChamberServer())
            {
                string chamber = Open("ClimateChamber", new { ip = "127.0.0.1", port = server.Port });
                Assert.Contains("Response mismatch", Error(Execute(chamber, "start", P("float", 250), P("float", 50))));
                // The failed start leaves the new server at its starting temperature of 23.
                Assert.Equal(23f, Read(chamber, "get_status", "temperature"));
                Ok(Close(chamber));
            }
            // The server has been killed by this point, and FreePort gives a port with nothing
            // listening, so opening a chamber there must fail on connect.
            Assert.Contains("Connection refused", Error(OpenRequest("ClimateChamber", new { ip = "127.0.0.1", port = ChamberServer.FreePort() })));
        }

        [Fact]
        public void CameraSetsLensAndImageSettingsAndReadsThemBack()
        {
            string camera = Open("BidentifierMwir", Camera);
            Ok(Execute(camera, "set_fov", P("int", 2)));
            // The zoom reads 10000 after set_fov 2, before any explicit zoom is set.
            Assert.Equal(10000f, Read(camera, "get_lens_position", "zoom"));
            Ok(Execute(camera, "set_zoom_position", P("int", 1200)));
            Ok(Execute(camera, "set_focus_position", P("int", 3400)));
            JsonElement lens = Ok(Execute(camera, "get_lens_position"));
            Assert.Equal(1200, lens.GetProperty("zoom").GetInt32());
            Assert.Equal(3400, lens.GetProperty("focus-absolute").GetInt32());
            Ok(Execute(camera, "set_fps", P("int", 25)));
            Assert.Equal(25f, Read(camera, "get_fps", "fps"));
            Ok(Execute(camera, "set_integration_time", P("int", 1500)));
            Assert.Equal(1500f, Read(camera, "get_integration_time", "integration-time"));
            Ok(Execute(camera, "set_digital_zoom", P("float", 2.5)));
            Assert.Equal(2.5f, Read(camera, "get_image_processing_status", "digital-zoom"));
            // The display setting has no readback; the test only checks that the command succeeds.
            Ok(Execute(camera, "set_display_enable", P("int", 0)));
            string config = Path.GetTempFileName();
            // The sensor config file holds key=value lines, and loading it must override the fps
            // of 25 and the integration time of 1500 set above.
            File.WriteAllText(config, "fps=30\nintegration-time=800\n");
            Ok(Execute(camera, "set_sensor_config", P("string", config)));
            Assert.Equal(30f, Read(camera, "get_fps", "fps"));
            Assert.Equal(800f, Read(camera, "get_integration_time", "integration-time"));
            Ok(Close(camera));
        }

        [Fact]
        public void CameraReportsItsIdentityAndHealth()
        {
            string camera = Open("BidentifierMwir", Camera);
            Assert.Equal("MWIR640-0042", Ok(Execute(camera, "get_sensor_id")).GetProperty("sensor-id").GetString());
            Assert.Equal("3.1.4-standin", Ok(Execute(camera, "get_package_version")).GetProperty("package-version").GetString());
            JsonElement temperatures = Ok(Execute(camera, "get_temperatures"));
            // The temperatures are cast to int, so only their whole parts are compared.
            Assert.Equal(36, (int)temperatures.GetProperty("carrier").GetDouble());
            Assert.Equal(34, (int)temperatures.GetProperty("lens-driver").GetDouble());
            Assert.Equal(31, (int)temperatures.GetProperty("sensor-ambient").GetDouble());
            Assert.Equal(77, (int)temperatures.GetProperty("sensor-internal").GetDouble());
            Ok(Close(camera));
        }

        [Fact]
        public void CameraRunsNucWorkOnItsTables()
        {
            string camera = Open("BidentifierMwir", Camera);
            string table = Path.GetTempFileName();
            Ok(Execute(camera, "set_nuc", SetNuc(1)));
            Assert.Equal(1f, Read(camera, "get_image_processing_status", "current-nuc"));
            Ok(Execute(camera, "one_point_nuc"));
            Ok(Execute(camera, "one_point_nuc_defocus"));
            Ok(Execute(camera, "two_point_nuc_low"));
            Ok(Execute(camera, "two_point_nuc_high"));
            Ok(Execute(camera, "two_point_nuc_calc", P("int", 1)));
            // Table 2 saves the state left by the NUC steps above, and copy_nuc copies it to table
            // 3 for download.
            Ok(Execute(camera, "save_nuc", P("int", 2)));
            Ok(Execute(camera, "copy_nuc", P("int", 2), P("int", 3)));
            Ok(Execute(camera, "download_nuc", P("string", table), P("int", 3)));
            Assert.Contains("-defocus\n", File.ReadAllText(table));
            Assert.Contains("iris=open\n", File.ReadAllText(table));
            // Restoring table 1 and saving it over table 3 must change iris=open to iris=closed in
            // the downloaded file.
            Ok(Execute(camera, "restore_nuc", P("int", 1)));
            Ok(Execute(camera, "save_nuc", P("int", 3)));
            Ok(Execute(camera, "download_nuc", P("string", table), P("int", 3)));
            Assert.Contains("iris=closed\n", File.ReadAllText(table));
            Ok(Close(camera));
        }

        [Fact]
        public void CameraTransfersFiles()
        {
            string camera = Open("BidentifierMwir", Camera);
            string upload = Path.GetTempFileName(), download = Path.GetTempFileName(), high = Path.GetTempFileName();
            // A new GUID for each run makes sure the download matches this upload and not older
            // contents.
            File.WriteAllText(upload, $"offset={Guid.NewGuid()}\n");
            Ok(Execute(camera, "upload_nuc", P("string", upload), P("int", 4)));
            Ok(Execute(camera, "download_nuc", P("string", download), P("int", 4)));
            Assert.Equal(File.ReadAllText(upload), File.ReadAllText(download));
            Ok(Execute(camera, "two_point_nuc_low"));
            Ok(Execute(camera, "two_point_nuc_high"));
            // After the low and high two-point steps, the two raw files that are written must
            // differ.
            Ok(Execute(camera, "download_nuc_raw", P("string", download), P("string", high)));
            Assert.NotEqual(File.ReadAllBytes(download), File.ReadAllBytes(high));
            Ok(Execute(camera, "download_raw", P("string", download)));
            Assert.Equal(4096, new FileInfo(download).Length);
            Ok(Execute(camera, "download_nbc", P("string", download)));
            Assert.StartsWith("bad-pixels=", File.ReadAllText(download));
            Ok(Close(camera));
        }

        [Fact]
        public void CameraAnswersAnErrorWhenSoclientRefusesOrBdrnucFails()
        {
            string camera = Open("BidentifierMwir", Camera);
            // The failing soclient command line appears in the error, including the argument i::7.
            Assert.Contains("Soclient command:<soclient bdrlens goto_fov i::7> failed", Error(Execute(camera, "set_fov", P("int", 7))));
            Assert.Contains("Failed when executing \"bdrnuc restore 9\"", Error(Execute(camera, "restore_nuc", P("int", 9))));
            Ok(Close(camera));
        }
    }
}
