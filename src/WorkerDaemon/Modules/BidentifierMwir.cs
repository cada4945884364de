/*
 * Controls a camera over SSH: each command handler builds a shell or soclient command line, runs
 * it through SendSsh on a fresh connection, and converts the text output into a result dictionary.
 * SupportedCommands maps command names to these handlers together with the parameter types each
 * handler unpacks from its argument list by position. soclient replies are split on "::" and
 * reduced to their value fields by SendSoclientCmd, while file transfers use separate SCP
 * connections. Several NUC handlers share the remote path /tmp/file.nuc, having the device write
 * it and then copying it. No connection is held between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Renci.SshNet;
using DaemonDevice.Modules;
using System.Threading;
using System.Globalization;

namespace WorkerDaemon.Modules
{
    public class BidentifierMwir : IControlDevice, IDisposable
    {
        /// <summary>
        /// These connection settings are reused to open a new SSH or SCP client for every single
        /// operation.
        /// </summary>
        private readonly string ip;
        private readonly string username;
        private readonly string password;
        private readonly int port;
        private readonly Logger logger;

        public BidentifierMwir(Logger lg, string ip, string username, string password, int port)
        {
            logger = lg;
            this.ip = ip;
            this.username = username;
            this.password = password;
            this.port = port;
            // The constructor already contacts the device, so an unreachable host or a nonzero
            // exit status makes construction itself throw.
            SshCommand versions = SendSsh("bdrtoolkit versions");
            logger.Log("Bidentifier Mwir camera versions:");
            logger.Log(versions.Result);
        }

        public string Type => "BidentifierMwir";
        
        /// <summary>
        /// Built anew on every read. Each Type list gives, in order, the types the handler casts
        /// out of its param list; handlers with an empty list ignore param. The casts unbox, so an
        /// int slot needs a boxed int, as ParameterParser returns for type "int", and anything else
        /// throws InvalidCastException.
        /// </summary>
        public Dictionary<string, CommandDefinition> SupportedCommands => new Dictionary<string, CommandDefinition>
        {
            { "get_sensor_id", new CommandDefinition(GetSensorId, new List<Type>()) },
            { "one_point_nuc", new CommandDefinition(OnePointNUC, new List<Type>()) },
            { "one_point_nuc_defocus", new CommandDefinition(OnePointNUCDefocus, new List<Type>()) },
            { "set_nuc", new CommandDefinition(SetNUC, new List<Type> { typeof(int), typeof(int) }) },
            { "save_nuc", new CommandDefinition(SaveNUC, new List<Type> { typeof(int) }) },
            { "restore_nuc", new CommandDefinition(RestoreNUC, new List<Type> { typeof(int) }) },
            { "two_point_nuc_low", new CommandDefinition(TwoPointNUCLow, new List<Type>()) },
            { "two_point_nuc_high", new CommandDefinition(TwoPointNUCHigh, new List<Type>()) },
            { "two_point_nuc_calc", new CommandDefinition(TwoPointNUCCalc, new List<Type> { typeof(int) }) },
            { "download_nuc_raw", new CommandDefinition(DownloadNUCRaw, new List<Type> { typeof(string), typeof(string) }) },
            { "download_nuc", new CommandDefinition(DownloadNUC, new List<Type> { typeof(string), typeof(int) }) },
            { "download_raw", new CommandDefinition(DownloadRaw, new List<Type> { typeof(string) }) },
            { "download_nbc", new CommandDefinition(DownloadNBC, new List<Type> { typeof(string) }) },
            { "upload_nuc", new CommandDefinition(UploadNUC, new List<Type> { typeof(string), typeof(int) }) },
            { "copy_nuc", new CommandDefinition(CopyNUC, new List<Type> { typeof(int), typeof(int) }) },
            { "set_fov", new CommandDefinition(SetFOV, new List<Type> { typeof(int) }) },
            { "get_lens_position", new CommandDefinition(GetLensPosition, new List<Type> { }) },
            { "set_zoom_position", new CommandDefinition(SetZoomPosition, new List<Type> { typeof(int) }) },
            { "set_focus_position", new CommandDefinition(SetFocusPosition, new List<Type> { typeof(int) }) },
            { "set_integration_time", new CommandDefinition(SetIntegrationTime, new List<Type> { typeof(int) }) },
            { "set_fps", new CommandDefinition(SetFps, new List<Type>{ typeof(int)}) },
            { "get_integration_time", new CommandDefinition(GetIntegrationTime, new List<Type> { }) },
            { "get_fps", new CommandDefinition(GetFps, new List<Type> { }) },
            { "get_image_processing_status", new CommandDefinition(GetVPBStats, new List<Type> { }) },
            { "set_digital_zoom", new CommandDefinition(SetDigitalZoom, new List<Type> { typeof(float)}) },
            { "get_package_version", new CommandDefinition(GetPackageVersion, new List<Type> { }) },
            { "get_temperatures", new CommandDefinition(GetDeviceTemperatures, new List<Type> { }) },
            { "set_display_enable", new CommandDefinition(SetDisplayEnable, new List<Type> { typeof(int) }) },
            { "set_sensor_config", new CommandDefinition(SetSensorSettings, new List<Type> { typeof(string)}) },
            { "download_snapshot", new CommandDefinition(DownloadSnapshot, new List<Type>{ typeof(string) }) },
            { "download_nuc_table", new CommandDefinition(DownloadNUCTable, new List<Type> { typeof(string) }) },
            { "clean_ecc", new CommandDefinition(CleanECC, new List<Type> { }) },



        };

        private Dictionary<string, object> GetDeviceTemperatures(List<object> param)
        {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            // Each of the five readings runs over its own SSH connection, and a failure in any one
            // aborts the whole call with no partial result.
            SshCommand cmd = SendSsh("bdrtoolkit ts-temp"); // Get carrier temperature
            var lens_driver_res = SendSoclientCmd("soclient bdrlens status");
            var sensor_ambient_temperature = SendSoclientCmd("soclient bdrvc vpb_get_reg s::iddca-ambient-temp-c");
            var sensor_internal_temperature = SendSoclientCmd("soclient bdrvc vpb_get_reg s::iddca-temp-k");
            var core_temperature = SendSsh("bdrtoolkit coretemp").Result;
            ret.Add("carrier", Convert.ToDouble(cmd.Result, CultureInfo.InvariantCulture));
            // Takes the third value of bdrlens status, the same position GetLensPosition reports
            // as "temperature".
            ret.Add("lens-driver", Convert.ToDouble(lens_driver_res[2], CultureInfo.InvariantCulture));
            ret.Add("sensor-ambient", Convert.ToDouble(sensor_ambient_temperature[0], CultureInfo.InvariantCulture));
            // The raw register value is divided by 100, e.g. a reply of 29815 becomes 298.15.
            ret.Add("sensor-internal", Convert.ToDouble(sensor_internal_temperature[0], CultureInfo.InvariantCulture) / 100);
            ret.Add("core", Convert.ToDouble(core_temperature, CultureInfo.InvariantCulture));
            return ret;
        }

        private Dictionary<string, object> SetDigitalZoom(List<object> param)
        {
            var digital_zoom = param[0];
            // The boxed float is formatted with two decimals under the invariant culture, so 2
            // becomes "f::2.00" whatever the machine's locale.
            var cmd = FormattableString.Invariant($"soclient bdrvc vpb_set_zoom f::{digital_zoom:0.00}::i::0::i::0::i::-1::i::-1");
            SendSoclientCmd(cmd);
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> DownloadSnapshot(List<object> param)
        {
            string normal_path = (string)param[0];
            SendSoclientCmd("soclient bdrvc vc_snapshot");
            // ls -t lists newest first and head keeps one name, so this relies on the snapshot
            // being the newest file in the directory when the listing runs; Trim drops the
            // trailing newline.
            SshCommand get_file_path = SendSsh("ls -t1 /media/image/ | head -n1"); // use ls command to get back the file name of the newest image.
            string snapshot_path = get_file_path.Result.Trim();

            DownloadFile(normal_path, "/media/image/" + snapshot_path); // normal image
            return new Dictionary<string, object>();
        }


        private Dictionary<string, object> DownloadNUCTable(List<object> param)
        {
            DownloadFile((string)param[0], "/settings/nuc_table.csv");
            return new Dictionary<string, object>();
        }

        private Dictionary<string, object> GetVPBStats(List<object> param)
        {
            var res = SendSoclientCmd("soclient bdrvc vpb_get_stats");
            Dictionary<string, object> ret = new Dictionary<string, object>();
            // Values are mapped by position: at least 15 must come back or indexing throws, and
            // positions 10 and 11 are not returned.
            ret.Add("tail-rejection-low", Convert.ToInt32(res[0]));
            ret.Add("tail-rejection-high", Convert.ToInt32(res[1]));
            ret.Add("agl-low", Convert.ToInt32(res[2]));
            ret.Add("agl-high", Convert.ToInt32(res[3]));
            ret.Add("histogram-low", Convert.ToInt32(res[4]));
            ret.Add("histogram-high", Convert.ToInt32(res[5]));
            ret.Add("average", Convert.ToInt32(res[6]));
            ret.Add("offset", Convert.ToInt32(res[7]));
            ret.Add("digital-zoom", Convert.ToDouble(res[8], CultureInfo.InvariantCulture));
            // Parsed as unsigned, so negative text here throws OverflowException.
            ret.Add("current-nuc", Convert.ToUInt32(res[9]));
            ret.Add("raw-tail-rejection-low", Convert.ToInt32(res[12]));
            ret.Add("raw-tail-rejection-high", Convert.ToInt32(res[13]));
            ret.Add("raw-max-peak", Convert.ToInt32(res[14]));
            return ret;
        }


        private Dictionary<string, object> GetLensPosition(List<object> param)
        {
            // All eight values are parsed as unsigned integers; a negative or non-numeric field
            // throws and no partial result is returned.
            var res = this.SendSoclientCmd("soclient bdrlens status");
            return new Dictionary<string, object>
            {
                { "zoom", Convert.ToUInt32(res[0]) },
                { "focus", Convert.ToUInt32(res[1]) },
                { "temperature", Convert.ToUInt32(res[2]) },
                { "bit", Convert.ToUInt32(res[3]) },
                { "work-hours", Convert.ToUInt32(res[4]) },
                { "busy", Convert.ToUInt32(res[5]) },
                { "zoom-absolute", Convert.ToUInt32(res[6]) },
                { "focus-absolute", Convert.ToUInt32(res[7]) }
            };
        }

        private Dictionary<string, object> SetDisplayEnable(List<object> param)
        {
            // Any nonzero argument is sent as 1, e.g. 5 becomes "idroled enable 1"; this goes
            // through SendSsh directly, so only the exit status is checked, not a soclient error
            // marker.
            int new_display_enable = (int)param[0] == 0 ? 0 : 1;
            SendSsh($"idroled enable {new_display_enable}");
            return new Dictionary<string, object>();

        }


        // Set BidentifierMwir zoom position.
        private Dictionary<string, object> SetZoomPosition(List<object> param)
        {
            int zoom_position = (int)param[0];
            // Returns as soon as the command is accepted; unlike SetFOV and SetFocusPosition it
            // does not wait for the motor to stop.
            SendSoclientCmd($"soclient bdrlens goto_zoom i::{zoom_position}");
            return new Dictionary<string, object>();
        }


        // Get BidentifierMwir frame rate.
        private Dictionary<string, object> GetFps(List<object> param)
        {
            // The frame rate is the first value field of the reply.
            var res = this.SendSoclientCmd("soclient bdrvc vpb_get_param s::fps");
            return new Dictionary<string, object>
            {
                { "fps", Convert.ToUInt32(res[0]) }
            };
        }

        // Get BidentifierMwir integration time.
        private Dictionary<string, object> GetIntegrationTime(List<object> param)
        {
            var res = this.SendSoclientCmd("soclient bdrvc vpb_get_param s::integration-time");
            return new Dictionary<string, object>
            {
                { "integration-time", Convert.ToUInt32(res[0]) },
            };
        }

        private Dictionary<string, object> SetFps(List<object> param)
        {
            int fps = (int)param[0];
            SendSoclientCmd($"soclient bdrvc vpb_set_param s::fps::i::{fps}");
            return new Dictionary<string, object>();
        }
        // Set BidentifierMwir sensor settings from a local config file.
        private Dictionary<string, object> SetSensorSettings(List<object> param)
        {
            string localpath = (string)param[0];
            // The same fixed remote path is overwritten on every call and must be fully uploaded
            // before vpb_write_settings reads it.
            string remotepath = "/tmp/config.ini";
            UploadFile(localpath, remotepath);
            SendSoclientCmd("soclient bdrvc vpb_write_settings s::" + remotepath);

            return new Dictionary<string, object>();
        }



        // Set BidentifierMwir integration time.
        private Dictionary<string, object> SetIntegrationTime(List<object> param)
        {
            int integration_time = (int)param[0];
            SendSoclientCmd($"soclient bdrvc vpb_set_param s::integration-time::i::{integration_time}");
            // Blocks until move_status reports both values as zero before returning.
            WaitLensMotionDone();
            return new Dictionary<string, object>();
        }

        // Send a command to move the lens focus motor to the chosen position
        private Dictionary<string, object> SetFocusPosition(List<object> param)
        {
            int focus_pos = (int)param[0];
            SendSoclientCmd($"soclient bdrlens goto_focus i::{focus_pos}");
            WaitLensMotionDone();
            return new Dictionary<string, object>();
        }

        // Send a command to move the lens zoom motor to the chosen FOV (zoom) position

        private Dictionary<string, object> SetFOV(List<object> param)
        {
            int new_fov = (int)param[0];
            SendSoclientCmd($"soclient bdrlens goto_fov i::{new_fov}");
            WaitLensMotionDone();
            return new Dictionary<string, object>();
        }

        // Wait until the zoom and focus motor movement is done
        private void WaitLensMotionDone()
        {
            List<string> lens_status = this.SendSoclientCmd("soclient bdrlens move_status");
            // Loops while either of the first two move_status values is nonzero. Every poll opens
            // a new SSH connection, so the real interval is set by connection time rather than the
            // 1 ms sleep, and there is no limit on how many polls are made.
            while (Convert.ToUInt32(lens_status[0]) != 0 || Convert.ToUInt32(lens_status[1]) != 0)
            {
                Thread.Sleep(1);
                lens_status = this.SendSoclientCmd("soclient bdrlens move_status");
            }
        }

        // Copy NUC table from one index to the other
        private Dictionary<string, object> CopyNUC(List<object> param)
        {
            // Sensor has to be on previously and stays on
            int source_index = (int)param[0];
            int dest_index = (int)param[1];
            // Uses the same bdrnuc upload verb as UploadNUC, but with two table indices instead of
            // a file path and index.
            SendSsh($"bdrnuc upload {source_index} {dest_index}");
            return new Dictionary<string, object>();
        }
        // Upload NUC table to device at specific position
        private Dictionary<string, object> UploadNUC(List<object> param)
        {
            // Sensor has to be on previously and stays on
            string remote_temp_file = "/tmp/file.nuc";
            string local_file = (string)param[0];
            int index = (int)param[1]; // 0-4
            // The SCP upload finishes before the bdrnuc command reads the temporary file; the
            // local file must already exist, since it is opened with FileMode.Open.
            UploadFile(local_file, remote_temp_file);
            SendSsh($"bdrnuc upload {remote_temp_file} {index}");
            return new Dictionary<string, object>();
        }

        // Download NBC table(1 NBC file), downloading file to local
        private Dictionary<string, object> DownloadNBC(List<object> param)
        {
            // Sensor has to be off previously and stays off after finishing
            string remote_file = "/tmp/file.nuc";
            string local_file = (string)param[0];
            // The device writes the shared temporary file first, then it is copied to the local
            // path, replacing whatever an earlier NUC command left there.
            SendSsh($"bdrnuc download-nbc {remote_file}");
            DownloadFile(local_file, remote_file);
            return new Dictionary<string, object>();
        }

        // Download raw nuc data
        private Dictionary<string, object> DownloadRaw(List<object> param)
        {
            string remote_file = "/tmp/file.nuc";
            string local_file = (string)param[0];
            // Same write-then-copy sequence on the shared /tmp/file.nuc path as DownloadNBC.
            SendSsh($"bdrnuc download-raw {remote_file}");
            DownloadFile(local_file, remote_file);
            return new Dictionary<string, object>();
        }
        
        // Download NUC table to a local file
        private Dictionary<string, object> DownloadNUC(List<object> param)
        {
            // Sensor has to be off previously and stays off after finishing
            string remote_temp_file = "/tmp/file.nuc";
            string local_file = (string)param[0];
            int index = (int)param[1]; // 0-4
            // The table at the given index is written to the shared temporary path on the device,
            // then copied to local_file.
            SendSsh($"bdrnuc download {remote_temp_file} {index}");
            DownloadFile(local_file, remote_temp_file);
            return new Dictionary<string, object>();
        }

        public Dictionary<string, object> GetSensorId(List<object> param)
        {
            // Sensor has to be on previously
            var res = this.SendSoclientCmd("soclient bdrvc vpb_get_version");
            Dictionary<string, object> ret = new Dictionary<string, object>();

            // The fifth value field is returned as the raw string, with no numeric conversion.
            ret.Add("sensor-id", res[4]);
            return ret;
        }

        // Update offset in NUC table
        public Dictionary<string, object> OnePointNUC(List<object> param)
        {
            // Sensor has to be on previously
            SendSsh("bdrnuc 1pnuc");
            return new Dictionary<string, object>();
        }

        // Update offset in NUC table with defocus
        public Dictionary<string, object> OnePointNUCDefocus(List<object> param)
        {
            // Sensor has to be on previously
            SendSsh("bdrnuc 1pnucd");
            return new Dictionary<string, object>();
        }

        // Set which NUC line to use
        public Dictionary<string, object> SetNUC(List<object> param)
        {
            // Sensor has to be on previously
            int index = (int)param[0]; // 0 - 4
            // A second argument of 0 appends "-s", e.g. [2, 0] gives "bdrnuc set 2 -s"; any other
            // value leaves the flag empty, giving a trailing space.
            string storeToEEprom = ((int)param[1]) == 0 ? "-s" : "";
            SendSsh($"bdrnuc set {index} {storeToEEprom}");
            return new Dictionary<string, object>();
        }

        // Copy current NUC table to memory
        public Dictionary<string, object> SaveNUC(List<object> param)
        {
            // Sensor has to be on previously
            int index = (int)param[0]; // 0 - 4
            SendSsh($"bdrnuc save {index}");
            return new Dictionary<string, object>();
        }

        // Copy NUC table from memory into current NUC table
        public Dictionary<string, object> RestoreNUC(List<object> param)
        {
            // Sensor has to be on previously
            int index = (int)param[0]; // 0 - 4
            SendSsh($"bdrnuc restore {index}");
            return new Dictionary<string, object>();
        }

        // First step in 2pt NUC calibration
        public Dictionary<string, object> TwoPointNUCLow(List<object> param)
        {
            // Sensor has to be on previously
            SendSsh($"bdrnuc 2pnuc-low");
            return new Dictionary<string, object>();
        }

        // Second step in 2pt NUC calibration
        public Dictionary<string, object> TwoPointNUCHigh(List<object> param)
        {
            // Sensor has to be on previously
            SendSsh($"bdrnuc 2pnuc-high");
            return new Dictionary<string, object>();
        }

        // Third step in 2pt NUC calibration
        public Dictionary<string, object> TwoPointNUCCalc(List<object> param)
        {
            // Sensor has to be on previously
            string iris = ((int)param[0]) == 0 ? "" : "-f"; // 0 / ELSE (closed / open)
            // With 0 the command ends in a trailing space and no flag; any other value appends
            // "-f".
            SendSsh($"bdrnuc 2pnuc-calc " + iris);
            return new Dictionary<string, object>();
        }

        // Clean ECC faults in NUC table
        public Dictionary<string, object> CleanECC(List<object> param)
        {
            SendSsh($"bdrnuc clean-ecc");
            return new Dictionary<string, object>();
        }

        // Download raw NUC data before 2pointNUC
        public Dictionary<string, object> DownloadNUCRaw(List<object> param)
        {
            string remote_low_file = "/tmp/low.nuc";
            string remote_high_file = "/tmp/high.nuc";

            string local_low_file = (string)param[0];
            string local_high_file = (string)param[1];
            // One command writes both remote files, which are then downloaded in order, low first.
            SendSsh($"bdrnuc download-nuc-raw " + remote_low_file + " " + remote_high_file);
            DownloadFile(local_low_file, remote_low_file);
            DownloadFile(local_high_file, remote_high_file);
            return new Dictionary<string, object>();
        }

        // Get full calibration version
        public Dictionary<string, object> GetPackageVersion(List<object> param)
        {
            // The shell pipeline keeps only the text after "=" on the PACKAGE_VERSION line.
            SshCommand cmd = SendSsh("bdrtoolkit versions | grep PACKAGE_VERSION | cut -d '=' -f2");
            // Trimming drops the newline and Replace strips the quotes, e.g. "abc" in quotes
            // becomes abc.
            string version = cmd.Result.Trim().Replace("\"", "");
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret.Add("package-version", version);
            return ret;
        }

        /// <summary>
        /// Empty because no connection or file handle outlives a single operation.
        /// </summary>
        public void Dispose()
        {
        }

        // Help function - Send command to ssh
        private SshCommand SendSsh(string cmd)
        {
            SshCommand res;
            // The using block disposes the client even if Connect or RunCommand throws; connection
            // errors propagate unchanged and are not logged, because logging happens after the
            // command runs.
            using (var ssh = new SshClient(this.ip, this.port, this.username, this.password))
            {
                ssh.Connect();
                res = ssh.RunCommand(cmd);
                this.logger.Log("BDRMWIR sending cmd: " + cmd);
                ssh.Disconnect();
            }
            // A nonzero exit status becomes an ApplicationException carrying stderr and the code;
            // the response is logged only on success.
            if (res.ExitStatus != 0)
            {
                throw new ApplicationException($"Failed when executing \"{cmd}\", got: {res.Error}, with rc={res.ExitStatus}");
            }
            logger.Log("Response: " + res.Result);
            return res;
        }

        // Help function - upload file with Scp
        private void UploadFile(string localPath, string remotePath)
        {
            // Opens its own SCP connection, separate from any SSH command connection.
            using (var scp = new ScpClient(this.ip, this.port, this.username, this.password))
            {
                scp.Connect();
                using (FileStream localFile = new FileStream(localPath, FileMode.Open))
                {
                    scp.Upload(localFile, remotePath);
                }
                scp.Disconnect();
            }
        }
        // Help function - download file with Scp
        private void DownloadFile(string localPath, string remotePath)
        {
            using (var scp = new ScpClient(this.ip, this.port, this.username, this.password))
            {
                scp.Connect();
                // FileMode.Create creates the local file or truncates an existing one before the
                // download starts.
                using (FileStream localFile = new FileStream(localPath, FileMode.Create))
                {
                    scp.Download(remotePath, localFile);
                }
                scp.Disconnect();
            }
        }

        // Send command to soclient
        private List<string> SendSoclientCmd(string cmd)
        {
            var res = SendSsh(cmd);
            // The reply is split on "::", with empty pieces dropped and each piece trimmed, e.g.
            // "a::b::c::d::k1::v1::k2::v2" gives eight fields.
            var split = res.Result.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).ToArray();
            // Error checking
            if (split[2] == "e")
            {
                throw new ApplicationException("Soclient command:<"+cmd+"> failed. Response: <"+res.Result+">");
            }
            // Every second item from index 4 until end
            return split.Skip(4).Where((_, i) => i % 2 == 1).ToList();
        }

    }
}
