/*
 * Controls one blackbody source, selected by serial number through its driver library. The
 * constructor discovers, connects and waits for initialization. The handlers then read emitter and
 * background temperatures or switch the controller between idle, absolute and differential modes.
 * Setpoints are checked against the device's own capability ranges before they are applied, and
 * Dispose disconnects the device.
 */
using System;
using System.Collections.Generic;
using Inframet.BlackbodyDriver;
using Inframet.BlackbodyDriver.Config;
using Inframet.BlackbodyDriver.Control;
using System.Threading;

namespace DeviceDaemon.Modules
{

    public class BlackBody : IControlDevice, IDisposable
    {
        public string Type => "BlackBody";
        private readonly Blackbody device;
        private Logger logger;
        private string serialNumber;

        public BlackBody(Logger lg, string serialNumber)
        {
            logger = lg;
            this.serialNumber = serialNumber;
            var isSearching = false;
            logger.Log("Searching available blackbodies...");
            // FindAvailable takes isSearching by reference; only the returned array is used here.
            var blackbodies = Blackbody.FindAvailable(ref isSearching);

            logger.Log($"Blackbodies found ({blackbodies.Length})");
            foreach (var bb in blackbodies)
            {
                var bbSerial = bb.Information.SerialNumber;
                // Devices with other serial numbers are skipped. The first match is set up, and
                // the loop then breaks.
                if (bbSerial != this.serialNumber)
                {
                    continue;
                }

                this.device = bb;
                device.Connect();
                logger.Log($"\tS/N: {bbSerial}, Type: {bb.Information.ModelDescription}");

                logger.Log($"Initializing BB <{bbSerial}>...");
                // Polls once a second with no time limit, so construction blocks until the device
                // reports that it is initialized.
                while (!device.IsInitialized)
                {
                    Thread.Sleep(1000);
                }
                logger.Log("Ready.");

                logger.Log($"Model descritpion: {device.Information.ModelDescription}");
                logger.Log($"Emissivity: {device.Information.Capabilities.Emissivity}");
                logger.Log($"Operating range: {device.Information.Capabilities.OperatingTemperature}");
                logger.Log($"Absolute temperature range: {device.Information.Capabilities.AbsoluteTemperature}");
                logger.Log($"Differential temperature range: {device.Information.Capabilities.DifferentialTemperature}");
                logger.Log($"Current temperature: {device.Sensors.Emitter.Temperature}C");
                logger.Log($"Background temperature : {device.Sensors.Background.Temperature}C");
                logger.Log($"Connected to black body device {bbSerial}.");

                break;

            }

            // device is still null when no serial number matched, including when no blackbody was
            // found at all.
            if(device == null)
            {
                throw new ApplicationException($"Failed to find BB device with SN<{this.serialNumber}>");
            }
        }

        public Dictionary<string, CommandDefinition> SupportedCommands =>
            new Dictionary<string, CommandDefinition>{
                {
                    "set_abs_temperature", new CommandDefinition(SetModeAbsolute, new List<Type> {typeof(float)})
                },
                {
                    "set_diff_temperature", new CommandDefinition(SetModeDifferential, new List<Type> {typeof(float)})
                },
                {
                    "get_emiter_temperature", new CommandDefinition(GetEmiterTemperature, new List<Type> {})
                },
                {
                    "get_background_temperature", new CommandDefinition(GetBackgroundTemperature, new List<Type> {})
                },
                {
                    "stop_emiter", new CommandDefinition(SetModeIdle, new List<Type> {})
                }
            };

        private Dictionary<string, object> SetModeIdle(List<object> arg)
        {
            // Idle is set with NaN as the temperature argument, while the other modes get a
            // range-checked setpoint through SetActiveMode.
            this.device.Controller.Set(ControllerMode.Idle, float.NaN);
            this.logger.Log($"BB<{serialNumber}> configured in idle mode.");

            return new Dictionary<string, object> { };
        }

        private Dictionary<string, object> GetBackgroundTemperature(List<object> arg)
        {
            return new Dictionary<string, object> { ["temperature"] = device.Sensors.Background.Temperature };
        }

        private Dictionary<string, object> GetEmiterTemperature(List<object> arg)
        {
            return new Dictionary<string, object> { ["temperature"] = device.Sensors.Emitter.Temperature };
        }
        private Dictionary<string, object> SetModeDifferential(List<object> arg)
        {
            this.SetActiveMode((float)arg[0], ControllerMode.DifferentialTemperature);
            return new Dictionary<string, object> {};
        }

        private Dictionary<string, object> SetModeAbsolute(List<object> arg)
        {
            this.SetActiveMode((float)arg[0], ControllerMode.AbsoluteTemperature);
            return new Dictionary<string, object> { };
        }

        public void Dispose()
        {
            // Disconnects first, then logs the serial number read from the device information.
            device.Disconnect();
            logger.Log("Disconnected from device: " + device.Information.SerialNumber);
        }

        /// <summary>
        /// Any mode other than AbsoluteTemperature uses the differential capability range. A
        /// setpoint outside the chosen range throws ArgumentException before the controller is
        /// touched. Otherwise the setpoint is applied and logged, and the method returns true;
        /// callers ignore the value.
        /// </summary>
        private bool SetActiveMode(float desiredTemp, ControllerMode mode)
        {
            var range = mode == ControllerMode.AbsoluteTemperature ? 
                            this.device.Information.Capabilities.AbsoluteTemperature : 
                            this.device.Information.Capabilities.DifferentialTemperature;

            if (!range.Contains(desiredTemp))
            {
                throw new ArgumentException($"BB<{this.serialNumber}>:Trying to configure temperature({desiredTemp})C, " +
                        $"which is outside of the specified range [{range.Minimum} - {range.Maximum}].");
            }

            this.device.Controller.Set(mode, desiredTemp);

            this.logger.Log($"BB<{serialNumber}> device configured in mode <{mode}> " + 
                            $"with temperature {desiredTemp}C.");
            return true;
        }
    }
}
