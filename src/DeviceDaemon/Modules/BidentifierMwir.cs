/*
 * Drives an infrared camera over SSH. Each supported command becomes one or more shell commands
 * run on the device, sometimes with SCP file transfers to or from fixed paths under /tmp. Handlers
 * are looked up by name through SupportedCommands, receive their arguments as a list of objects,
 * and return a result dictionary that setters leave empty. SendSsh opens a fresh connection for
 * every command and throws on a nonzero exit status. SendSoclientCmd builds on it, splitting
 * '::'-delimited replies into a list of values that the getters index by position.
 */
using System;
using System.Collections.Generic;
using Renci.SshNet;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading;

namespace DeviceDaemon.Modules
{

    public class BidentifierMwir : IControlDevice, IDisposable
    {
        /// <summary>
        /// These connection settings are kept for the object's lifetime, and every SSH and SCP call
        /// builds a new client from these three values.
        /// </summary>
        private readonly string ip;
        private readonly string username;
        private readonly string password;

        private readonly Logger logger;

        public BidentifierMwir(Logger lg, string ip, string username, string password)
        {
            logger = lg;
            this.ip = ip;
            this.username = username;
            this.password = password;
            // The constructor runs one real command on the device, so wrong credentials or an
            // unreachable host surface as an exception from the constructor. The reply is only
            // logged.
            var result = SendSsh("bdrtoolkit versions");
            logger.Log("Bidentifier Mwir camera versions:");
            logger.Log(result.Result);
        }
        public string Type => "BidentifierMwir";

        /// <summary>
        /// Maps each command name to its handler and the argument types it expects. Handlers cast
        /// param entries directly, so each entry must match its type list position for position.
        /// The property builds a new dictionary on every access.
        /// </summary>
        public Dictionary<string, CommandDefinition> SupportedCommands =>
            new Dictionary<string, CommandDefinition>{
                {
                    "get_sensor_id", new CommandDefinition(GetSensorId, new List<Type> {})
                },
                {
                    "one_point_nuc", new CommandDefinition(OnePointNUC, new List<Type> {})
                },
                {
                    "one_point_nuc_defocus", new CommandDefinition(OnePointNUCDefocus, new List<Type> { })
                },
                {
                    "set_nuc", new CommandDefinition(SetNUC, new List<Type> { typeof(int) })
                },
                {
                    "save_nuc", new CommandDefinition(SaveNUC, new List<Type> { typeof(int) })
                },
                {
                    "restore_nuc", new CommandDefinition(RestoreNUC, new List<Type> { typeof(int) })
                },
                {
                    "two_point_nuc_low", new CommandDefinition(TwoPointNUCLow, new List<Type> { })
                },
                 {
                    "two_point_nuc_high", new CommandDefinition(TwoPointNUCHigh, new List<Type> { })
                },
                {
                    "two_point_nuc_calc", new CommandDefinition(TwoPointNUCCalc, new List<Type> { typeof(int) })
                },
                {
                    "download_nuc_raw", new CommandDefinition(DownloadNUCRaw, new List<Type> {typeof(string), typeof(string) })
                },
                {
                    "download_nuc", new CommandDefinition(DownloadNUC, new List<Type> {typeof(string), typeof(int)})
                },
                {
                    "download_raw", new CommandDefinition(DownloadRaw, new List<Type> {typeof(string)})
                },
                {
                    "download_nbc", new CommandDefinition(DownloadNBC, new List<Type> {typeof(string)})
                },
                {
                    "upload_nuc", new CommandDefinition(UploadNUC, new List<Type> {typeof(string), typeof(int)})
                },
                {
                    "copy_nuc", new CommandDefinition(CopyNUC, new List<Type> {typeof(int), typeof(int) })
                },
                {
                    "set_fov", new CommandDefinition(SetFOV, new List<Type> {typeof(int) })
                },
                {
                    "get_lens_position", new CommandDefinition(GetLensPosition, new List<Type> {})
                },
                {
                    "set_zoom_position", new CommandDefinition(SetZoomPosition, new List<Type> {typeof(int)})
                },
                {
                    "set_focus_position", new CommandDefinition(SetFocusPosition, new List<Type> {typeof(int)})
                },
                 {
                    "set_integration_time", new CommandDefinition(SetIntegrationTime, new List<Type> {typeof(int)})
                },
                 {
                    "set_fps", new CommandDefinition(SetFps, new List<Type> {typeof(int)})
                },
                {
                    "get_integration_time", new CommandDefinition(GetIntegrationTime, new List<Type> {})
                },
                {
                    "get_fps", new CommandDefinition(GetFps, new List<Type> {})
                },
                {
                    "get_image_processing_status", new CommandDefinition(GetVPBStats, new List<Type> {})
                },
                {
                    "set_digital_zoom", new CommandDefinition(SetDigitalZoom, new List<Type> {typeof(float)})
                },
                {
                    "get_package_version", new CommandDefinition(GetPackageVersion, new List<Type> {})
                },
                {
                    "get_temperatures", new CommandDefinition(GetDeviceTemperatures, new List<Type> {})
                },
                {
                    "set_display_enable", new CommandDefinition(SetDisplayEnable, new List<Type> {typeof(int)})
                },
                {
                    "set_sensor_config", new CommandDefinition(SetSensorSettings, new List<Type> {typeof(string)})
                }
            };

        /// <summary>
        /// Collects four readings from three sources. The carrier value is a plain SSH reply parsed
        /// as an invariant-culture double and truncated to int. The lens value is the third entry
        /// of the lens status, the same entry GetLensPosition reports as temperature. The other two
        /// are sensor registers.
        /// </summary>
        private Dictionary<string, object> GetDeviceTemperatures(List<object> param)
        {
            var carrierTemp = SendSsh("bdrtoolkit ts-temp");
            var lensTemp = SendSoclientCmd("soclient bdrlens status");
            var sensorAmbientTemp = SendSoclientCmd("soclient bdrvc vpb_get_reg s::iddca-ambient-temp-c");
            var sensorTemp = SendSoclientCmd("soclient bdrvc vpb_get_reg s::iddca-temp-k");

            return new Dictionary<string, object>{ 
                    ["carrier"] = (int)Convert.ToDouble(carrierTemp.Result, CultureInfo.InvariantCulture),
                    ["lens-driver"] = Convert.ToInt32(lensTemp[2]),
                    ["sensor-ambient"] = Convert.ToInt32(sensorAmbientTemp[0]),
                    ["sensor-internal"] = Convert.ToInt32(sensorTemp[0]) / 100
                };
        }
        private Dictionary<string, object> SetDigitalZoom(List<object> param)
        {
            // FormattableString.Invariant keeps '.' as the decimal separator whatever the host
            // culture, and the format rounds to two places, so 1.5f is sent as f::1.50. The
            // remaining four fields are always sent as 0, 0, -1, -1.
            SendSoclientCmd(FormattableString.Invariant($"soclient bdrvc vpb_set_zoom f::{param[0]:0.00}::i::0::i::0::i::-1::i::-1"));
            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> GetVPBStats(List<object> param)
        {
            // Reads ten positional values. The indices below must match the order in which the
            // device returns them, and a shorter reply throws ArgumentOutOfRangeException.
            var lines = SendSoclientCmd("soclient bdrvc vpb_get_stats");

            return new Dictionary<string, object> {
                ["tail-rejection-low"] = Convert.ToInt32(lines[0]),
                ["tail-rejection-high"] = Convert.ToInt32(lines[1]),
                ["agl-low"] = Convert.ToInt32(lines[2]),
                ["agl-high"] = Convert.ToInt32(lines[3]),
                ["histogram-low"] = Convert.ToInt32(lines[4]),
                ["histogram-high"] = Convert.ToInt32(lines[5]),
                ["average"] = Convert.ToInt32(lines[6]),
                ["offset"] = Convert.ToInt32(lines[7]),
                ["digital-zoom"] = Convert.ToDouble(lines[8], CultureInfo.InvariantCulture),
                ["current-nuc"] = Convert.ToUInt32(lines[9])
            };
        }
        private Dictionary<string, object> GetLensPosition(List<object> param)
        {
            // Reads eight positional values from the lens status. Each is parsed as unsigned, so a
            // negative or non-numeric entry throws from Convert.
            var lines = SendSoclientCmd("soclient bdrlens status");

            return new Dictionary<string, object> { 
                    ["zoom"] = Convert.ToUInt32(lines[0]),
                    ["focus"] = Convert.ToUInt32(lines[1]),
                    ["temperature"] = Convert.ToUInt32(lines[2]),
                    ["bit"] = Convert.ToUInt32(lines[3]),
                    ["work-hours"] = Convert.ToUInt32(lines[4]),
                    ["busy"] = Convert.ToUInt32(lines[5]),
                    ["zoom-absolute"] = Convert.ToUInt32(lines[6]),
                    ["focus-absolute"] = Convert.ToUInt32(lines[7])
            };
        }

        private Dictionary<string, object> SetDisplayEnable(List<object> param)
        {
            // Any nonzero argument is normalized to 1, so 5 and -1 both send enable 1.
            int mode = ((int)param[0] == 0) ? 0 : 1;
            SendSsh($"idroled enable {mode}");

            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> SetZoomPosition(List<object> param)
        {
            SendSoclientCmd($"soclient bdrlens goto_zoom i::{(int)param[0]}");
            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> GetFps(List<object> param)
        {
            var lines = SendSoclientCmd("soclient bdrvc vpb_get_param s::fps");
            return new Dictionary<string, object> { ["fps"] = Convert.ToUInt32(lines[0]) };
        }

        private Dictionary<string, object> GetIntegrationTime(List<object> param)
        {
            var lines = SendSoclientCmd("soclient bdrvc vpb_get_param s::integration-time");
            return new Dictionary<string, object> { ["integration-time"] = Convert.ToUInt32(lines[0]) };
        }

        private Dictionary<string, object> SetFps(List<object> param)
        {
            SendSoclientCmd($"soclient bdrvc vpb_set_param s::fps::i::{(int)param[0]}");
            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> SetSensorSettings(List<object> param)
        {
            // The local file is copied to a fixed remote path first, and the settings command then
            // reads it from there. Reversing the two steps would load whatever file was last left
            // at that path.
            UploadFile((string)param[0],"/tmp/config.ini");
            SendSoclientCmd($"soclient bdrvc vpb_write_settings s::/tmp/config.ini");

            return new Dictionary<string, object> { };
        }


        private Dictionary<string, object> SetIntegrationTime(List<object> param)
        {
            SendSoclientCmd($"soclient bdrvc vpb_set_param s::integration-time::i::{(int)param[0]}");
            WaitLensMotionDone();
            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> SetFocusPosition(List<object> param)
        {
            SendSoclientCmd($"soclient bdrlens goto_focus i::{(int)param[0]}");
            WaitLensMotionDone();
            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> SetFOV(List<object> param)
        {
            SendSoclientCmd($"soclient bdrlens goto_fov i::{(int)param[0]}");
            WaitLensMotionDone();
            return new Dictionary<string, object> { };
        }

        /// <summary>
        /// Polls the lens move status until its first two values are both 0, sleeping 1 ms between
        /// polls. Each poll opens a new SSH connection, so the real interval is mostly connection
        /// time. The loop has no iteration limit: it returns only when both values read 0, or it
        /// throws when a poll fails.
        /// </summary>
        private void WaitLensMotionDone()
        {
            var moveStatus = SendSoclientCmd("soclient bdrlens move_status");

            while (Convert.ToUInt32(moveStatus[0]) != 0 || Convert.ToUInt32(moveStatus[1]) != 0)
            {
                Thread.Sleep(1);
                moveStatus = SendSoclientCmd("soclient bdrlens move_status"); 
            }
        }

        private Dictionary<string, object> CopyNUC(List<object> param)
        {
            // Both arguments are numbers passed straight to the device's upload subcommand, the
            // same subcommand UploadNUC calls with a file path as its first argument.
            SendSsh($"bdrnuc upload {(int)param[0]} {(int)param[1]}");
            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> UploadNUC(List<object> param)
        {
            // This remote path is shared with the download handlers. The file is copied up before
            // the upload command runs so that the command finds it in place.
            var remoteFile = "/tmp/file.nuc";
            UploadFile((string)param[0], remoteFile);
            SendSsh($"bdrnuc upload {remoteFile} {(int)param[1]}");
            return new Dictionary<string, object> { };
        }


        private Dictionary<string, object> DownloadNBC(List<object> param)
        {
            var remoteFile = "/tmp/file.nuc";
            // The device writes the table to the remote path first, then SCP copies it into the
            // caller's local path.
            SendSsh("bdrnuc download-nbc " + remoteFile);
            DownloadFile((string)param[0], remoteFile);
            
            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> DownloadRaw(List<object> param)
        {
            var remoteFile = "/tmp/file.nuc";
            SendSsh("bdrnuc download-raw " + remoteFile);
            DownloadFile((string)param[0], remoteFile);

            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> DownloadNUC(List<object> param)
        {
            var remoteFile = "/tmp/file.nuc";
            // param[0] is the local destination and param[1] the number passed to the device,
            // matching the (string, int) types registered for download_nuc.
            SendSsh($"bdrnuc download {remoteFile} {(int)param[1]}");
            DownloadFile((string)param[0], remoteFile);

            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> GetSensorId(List<object> param)
        {
            // The id is the fifth parsed value, so a reply with fewer than five values throws.
            var lines = SendSoclientCmd("soclient bdrvc vpb_get_version");
            return new Dictionary<string, object> {
                ["sensor-id"] = lines[4]
            };
        }
        public Dictionary<string, object> OnePointNUC(List<object> param)
        {
            SendSsh($"bdrnuc 1pnuc");
            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> OnePointNUCDefocus(List<object> param)
        {
            SendSsh($"bdrnuc 1pnucd");
            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> SetNUC(List<object> param)
        {
            int NUC = (int) param[0];
            SendSsh($"bdrnuc set {NUC}");
            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> SaveNUC(List<object> param)
        {
            int NUC = (int)param[0];
            SendSsh($"bdrnuc save {NUC}");
            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> RestoreNUC(List<object> param)
        {
            int NUC = (int)param[0];
            SendSsh($"bdrnuc restore {NUC}");
            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> TwoPointNUCLow(List<object> param)
        {
            SendSsh($"bdrnuc 2pnuc-low");
            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> TwoPointNUCHigh(List<object> param)
        {
            SendSsh($"bdrnuc 2pnuc-high");
            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> TwoPointNUCCalc(List<object> param)
        {
            // A nonzero argument appends -f. Zero leaves an empty string, so the command then ends
            // in a trailing space.
            string overwrite = (int)param[0] == 0 ? "" : "-f";
            SendSsh($"bdrnuc 2pnuc-calc {overwrite}");
            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> DownloadNUCRaw(List<object> param)
        {
            var remoteLow = "/tmp/low.nuc";
            var remoteHigh = "/tmp/high.nuc";
            // One device command writes both remote files, which are then downloaded in order to
            // param[0] and param[1].
            SendSsh("bdrnuc download-nuc-raw " + remoteLow + " " + remoteHigh);
            DownloadFile((string)param[0], remoteLow);
            DownloadFile((string)param[1], remoteHigh);
            return new Dictionary<string, object> { };
        }

        public Dictionary<string, object> GetPackageVersion(List<object> param)
        {
            // The pipeline runs in the remote shell and keeps only the text after '=' on lines
            // containing PACKAGE_VERSION. The result is then trimmed and stripped of double
            // quotes, so a quoted value with a trailing newline comes back bare.
            var version = SendSsh("bdrtoolkit versions | grep PACKAGE_VERSION | cut -d '=' -f2").Result;
            return new Dictionary<string, object> { ["package-version"] = version.Trim().Replace("\"", "") };
        }

        /// <summary>
        /// There is nothing to release, because no connection is held between calls.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Connects, runs one command and disconnects on every call. The command is logged after it
        /// has run. A nonzero exit status throws ApplicationException carrying the device's stderr
        /// and exit code, so only successful output is logged as a response.
        /// </summary>
        private SshCommand SendSsh(string cmd)
        {
            var client = new SshClient(ip, username, password);
            client.Connect();
            var shell = client.RunCommand(cmd);
            logger.Log("BDRMWIR sending cmd: " + cmd);
            client.Disconnect();

            if (shell.ExitStatus != 0){
                throw new System.ApplicationException($"Failed when executing \"{cmd}\", got: {shell.Error}, with rc={shell.ExitStatus}");
            }

            logger.Log("Response: " + shell.Result);

            return shell;
        }

        private void UploadFile(string localPath, string remotePath)
        {
            var client = new ScpClient(ip, username, password);
            client.Connect();
            // FileMode.Open requires the local file to exist; otherwise FileStream throws before
            // anything is sent.
            using (var fileStream = new FileStream(localPath, FileMode.Open))
            {
                client.Upload(fileStream, remotePath);
            }
            client.Disconnect();
        }

        private void DownloadFile(string localPath, string remotePath)
        {
            var client = new ScpClient(ip, username, password);
            client.Connect();
            // FileMode.Create creates the local file, or truncates an existing one, before the
            // download writes into it.
            using (var fileStream = new FileStream(localPath, FileMode.Create))
            {
                client.Download(remotePath, fileStream);
            }
            client.Disconnect();
        }
        private List<string> SendSoclientCmd(string cmd)
        {
            var shell = SendSsh(cmd);
            // Splits the reply on "::", drops empty pieces and trims each one.
            var lines = shell.Result.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries)
                                     .Select(r => r.Trim())
                                     .ToArray();

            // A third token equal to "e" marks a device-side failure. A reply with fewer than
            // three tokens throws IndexOutOfRangeException here instead.
            if (lines[2] == "e")
            {
                throw new ApplicationException($"Soclient command:<{cmd}> failed. Response: <{shell.Result}>");
            }

            // Skips the first four tokens, then keeps every other token starting from the second
            // of the rest. For tokens t0 to t9, the result is t5, t7, t9.
            return lines.Skip(4)
                        .Where((_, i) => (i % 2) == 1)
                        .ToList();
        }
    }
}
