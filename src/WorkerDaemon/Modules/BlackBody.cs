/*
 * Wraps one blackbody, picked by serial number, as a device the daemon can drive by command name.
 * The constructor first makes sure a motor rail is connected. Then it scans the available
 * blackbodies, connects to the one whose serial matches, and blocks until that device is
 * initialized and both temperature sensors give numbers. SupportedCommands maps command names to
 * private handlers that read sensors or info, or set the controller mode. Absolute and
 * differential set-points pass through SetActiveMode's range check first. Dispose sets the
 * controller idle and disconnects the blackbody, and disconnects the rail only if this instance
 * connected it.
 */
using Inframet.BlackbodyDriver;
using Inframet.BlackbodyDriver.Control;
using Inframet.BlackbodyDriver.Config;
using System.Collections.Generic;
using System;
using Inframet.RP2NUC.API;
using Inframet.RP2NUC;
using System.Threading;

namespace WorkerDaemon.Modules
{
    public class BlackBody : IControlDevice
    {
        /// <summary>
        /// Assigned only inside the constructor loop when a serial matches; if nothing matches it
        /// stays null and the check after the loop throws.
        /// </summary>
        private readonly Blackbody device;
        private Logger logger;
        private string serialNumber;
        /// <summary>
        /// Set only when this instance connected the rail itself. It stays null when no rail was
        /// found or one was already connected, so Dispose leaves such a rail alone.
        /// </summary>
        private IDevice rail_device;

        public string Type => "BlackBody";

        public BlackBody(Logger lg, string serialNumber)
        {
            logger = lg;
            this.serialNumber = serialNumber;
            /** Connect to the first MotorRail device if none is connected already. */
            CheckForRailAndConnect();
            
            Boolean found_all = false;
            logger.Log($"Searching available blackbodies...");
            // Returns every blackbody the driver can see; the loop below keeps only the one with
            // the requested serial.
            Blackbody[] availableBlackbody = Blackbody.FindAvailable(ref found_all);
            logger.Log($"Blackbodies found ({availableBlackbody.Length})");
            foreach (Inframet.BlackbodyDriver.Blackbody bb in availableBlackbody)
            {
                String sn = bb.Information.SerialNumber;
                // Exact string comparison, so the serial passed to the constructor must match the
                // driver's text exactly.
                if (sn != this.serialNumber) continue;
                device = bb;
                device.Connect();
                logger.Log("\tS/N: " + sn + ", Type: " + bb.Information.ModelDescription);
                /* Device becomes ready _not_ immediately(usually takes 10-20 seconds) */
                logger.Log($"Initializing BB <{sn}>...");
                // Polls once a second with no time limit: the constructor, and with it the
                // daemon's open command, returns only once IsInitialized turns true.
                while (!device.IsInitialized) { Thread.Sleep(1000); }
                logger.Log("Ready.");

                /* When the device is ready ... */
                logger.Log("Model description: " + device.Information.ModelDescription);
                logger.Log($"Emissivity: {device.Information.Capabilities.Emissivity}");
                logger.Log($"Operating range: {device.Information.Capabilities.OperatingTemperature}");
                logger.Log($"Absolute temperature range: {device.Information.Capabilities.AbsoluteTemperature}");
                logger.Log($"Differential temperature range: {device.Information.Capabilities.DifferentialTemperature}");

                /* Eventually check the sensor readings.  */
                logger.Log($"Connected to black body device {sn}.");
                logger.Log("Waiting for Temp sensors to initialize..");
                float e = device.Sensors.Emitter.Temperature;
                float bg = device.Sensors.Background.Temperature; //Read Background Temperature
                // Both readings must be real numbers before construction finishes; NaN from either
                // sensor keeps the one-second polling going, again with no time limit.
                while ((Single.IsNaN(e)) || (Single.IsNaN(bg)))
                {
                    Thread.Sleep(1000);
                    e = device.Sensors.Emitter.Temperature;
                    bg = device.Sensors.Background.Temperature; //Read Background Temperature
                }
                logger.Log($"Sensor init done.");
                logger.Log($"Current temperature: {device.Sensors.Emitter.Temperature}C");
                logger.Log($"Background temperature : {device.Sensors.Background.Temperature}C");
                // Stops at the first matching device, so any later device reporting the same
                // serial is ignored.
                break;
            }
            // A null field fails the type test, so reaching here means no serial matched. The
            // ApplicationException leaves the constructor, and the daemon's open handler unwraps
            // it into the error reply.
            if (!(device is Inframet.BlackbodyDriver.Blackbody))
            {
                throw new System.ApplicationException($"Failed to find BB device with SN<{this.serialNumber}>");
            }
        }

        /** In daemin id needed to talk with rail. However we don't necessary create the Rail instance, but must notify the blackbody iof the Rail existense. */
        private void CheckForRailAndConnect()
        {
            //At bleginning information about the rail must be retrieved and saved in its instance.
            DeviceRetriever detector = DeviceRetriever.Instance;
            // Passing false runs the search to completion before Count is read below.
            detector.RetrieveDevice(/*asynchronous*/false);

            logger.Log($"Found <{detector.Count}> motor rail instances.");
            if (detector.Count == 0) {
                logger.Log("No need to connect to rail - none found.");
                return;
            }
            // Any rail already connected, by this or another process, ends the method and leaves
            // rail_device null.
            foreach (IDevice device in detector)
            {
                /* If somebody (i.e. another process) already connected the rail, then no need to do it. */
                if (device.IsConnected)
                {
                    logger.Log($"Rail <{device.SerialNumber}> already connected -- no need to connect.");
                    return;
                }
            }
            logger.Log($"No rail is connected. Connecting to first available - {detector[0].SerialNumber}.");
            // Connects the first entry in the retriever's order and records it so Dispose can
            // disconnect it later.
            detector[0].Connect();
            rail_device = detector[0];
        }

        /// <summary>
        /// Builds a new dictionary on every read, with handlers bound to this instance; the two set
        /// commands take one Single each, and the rest take no arguments.
        /// </summary>
        public Dictionary<string, CommandDefinition> SupportedCommands =>
                        new()
                        {
                            ["set_abs_temperature"] = new CommandDefinition(
                                handler: SetModeAbsolute,
                                parameterTypes: new List<Type> { typeof(Single) }
                                ),
                            ["set_diff_temperature"] = new CommandDefinition(
                                handler: SetModeDifferential,
                                parameterTypes: new List<Type> { typeof(Single) }
                                ),
                            ["get_emiter_temperature"] = new CommandDefinition(
                                handler: GetEmiterTemperature,
                                parameterTypes: new List<Type> {  }
                                ),
                            ["get_background_temperature"] = new CommandDefinition(
                                handler: GetBackgroundTemperature,
                                parameterTypes: new List<Type> {  }
                                ),
                            ["stop_emitter"] = new CommandDefinition(
                                handler: SetModeIdle,
                                parameterTypes: new List<Type> {  }
                                ),
                            ["get_info"] = new CommandDefinition(
                                handler: GetInfo,
                                parameterTypes: new List<Type> {  }
                                ),
                        };

        /// <summary>
        /// All values are strings; the version and the ranges go through ToString.
        /// </summary>
        private Dictionary<string, object> GetInfo(List<object> arg)
        {
            return new()
            {
                ["serial"] = device.Information.SerialNumber,
                ["model"] = device.Information.ModelDescription,
                ["version"] = device.Information.MemoryVersion.ToString(),
                ["absolute-range"] = device.Information.Capabilities.AbsoluteTemperature.ToString(),
                ["differential-range"] = device.Information.Capabilities.DifferentialTemperature.ToString(),
            };
        }

        private Dictionary<string, object> SetModeIdle(List<object> arg)
        {
            // Same idle call Dispose makes; the temperature argument is 0.0 because idle uses no
            // set-point.
            device.Controller.Set(mode: ControllerMode.Idle, temperature: 0.0f);
            logger.Log($"BB<{serialNumber}> configured in idle mode.");
            return new();
        }

        private Dictionary<string, object> GetBackgroundTemperature(List<object> arg)
        {
            return new() 
            {
                ["temperature"] = device.Sensors.Background.Temperature
            };
        }

        private Dictionary<string, object> GetEmiterTemperature(List<object> arg)
        {
            return new() 
            {
                ["temperature"] = device.Sensors.Emitter.Temperature
            };
        }

        private Dictionary<string, object> SetModeDifferential(List<object> arg)
        {
            // The unboxing cast needs an exact Single; ValidateParameters has already checked the
            // runtime type, so a double never gets here.
            SetActiveMode((float)arg[0], ControllerMode.Differential);
            return new();
        }

        private Dictionary<string, object> SetModeAbsolute(List<object> arg)
        {
            SetActiveMode((float)arg[0], ControllerMode.Absolute);
            return new();
        }

        public void Dispose()
        {
            /* Do a clean-up before closing the device. */
            device.Controller.Set(mode: ControllerMode.Idle, temperature: 0.0f);
            /* Close device. */
            device.Disconnect();
            // Only a rail this instance connected is disconnected here, and only if it is still
            // connected.
            if (rail_device != null && rail_device.IsConnected)
            {
                logger.Log($"BB: disconnecting from motor rail {rail_device.SerialNumber}");
                rail_device.Disconnect();
            }
            logger.Log($"Disconnected from device: {device.Information.SerialNumber}");
        }

        /// <summary>
        /// Absolute mode checks against AbsoluteTemperature and any other mode against
        /// DifferentialTemperature. If the value is outside the range, the method throws before the
        /// controller is touched. For example, with an absolute range of 0 to 150, a request of 200
        /// throws, and the previous set-point stays in force. It returns true whenever it returns.
        /// </summary>
        private Boolean SetActiveMode(float desiredTemp, ControllerMode mode)
        {
            /* Select temperature range to check against it: */
            Range TemperatureRange = mode == ControllerMode.Absolute
                ? device.Information.Capabilities.AbsoluteTemperature
                : device.Information.Capabilities.DifferentialTemperature;
            /* Check if the temperature is in range: */
            if (!TemperatureRange.Contains(desiredTemp))
            {
                // The message carries the range limits; the daemon sends it back as the response's
                // error text.
                throw new System.ArgumentException(
                    $"BB<{serialNumber}>:Trying to configure temperature({desiredTemp})C, " +
                    $"which is outside of the specified range [{TemperatureRange.Minimum} - {TemperatureRange.Maximum}]."
                    );
            }

            /* Now ready to set, since the specified temperature is in range! */
            device.Controller.Set(mode: mode, temperature: desiredTemp);
            // Logged only after Set returns, so the log reflects set-points the driver accepted.
            logger.Log($"BB<{serialNumber}> device configured in mode <{mode}> with temperature {desiredTemp}C.");
            return true;
        }
    }
}
