/*
 * Wraps one motor rail device, chosen by serial number, as a control device whose named commands
 * each take a list of boxed arguments and return a result dictionary. The constructor finds the
 * device through DeviceRetriever, logs its calibration and connects it if needed, so every command
 * assumes a connected device until Dispose disconnects it. Handlers that fail while moving or
 * resetting the rail log the error and rethrow it with a message naming the operation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Inframet.RP2NUC.API;
using Logger = WorkerDaemon.Modules.Logger;

namespace WorkerDaemon.Modules
{
    public class MotorRail: IControlDevice
    {
        private readonly Logger logger;
        private readonly IDevice device;

        public string Type => "MotorRail";

        /// <summary>
        /// Expression-bodied, so each read builds a new dictionary of delegates bound to this
        /// instance; the type lists match the casts in the handlers, a float for set_position and
        /// an int for set_platform_speed.
        /// </summary>
        public Dictionary<string, CommandDefinition> SupportedCommands => new Dictionary<string, CommandDefinition>
        {
            { "reset_position", new CommandDefinition(ResetPosition, new List<Type>() ) },
            { "set_position", new CommandDefinition(SetPosition, new List<Type>{typeof(float)}) },
            { "get_position", new CommandDefinition(GetPosition, new List<Type>() ) },
            { "get_info", new CommandDefinition(GetInfo, new List<Type>() ) },
            { "set_platform_speed", new CommandDefinition(SetPlatformSpeed, new List<Type>{typeof(int)}) }
        };

        /// <summary>
        /// Half-width of the window around a target within which SetPosition treats a move as
        /// finished.
        /// </summary>
        private readonly float positionThreshold = 5.0f;

        public MotorRail(Logger lg, string serialNumber)
        {
            this.logger = lg;
                
            var retriever = DeviceRetriever.Instance;

            retriever.RetrieveDevice(true);
            logger.Log(string.Format("Found <{0}> motor rail instances.", retriever.Count));

            // Takes the first device whose serial number matches exactly; if none matches, device
            // stays null and the constructor throws.
            foreach (var d in retriever)
                if (d.SerialNumber == serialNumber) 
                {
                    device = d;
                    break;
                }
                            
            if (device == null)
                throw new ApplicationException("Failed to find motor rail device with SN <" + serialNumber + ">");
            
            logger.Log(string.Format("SN: {0}", device.SerialNumber));
            logger.Log(string.Format("Calibration date: {0}", device.Calibration.CalibrationTime));
            logger.Log(string.Format("Min allowed position: {0}", device.Calibration.MinPosition));
            logger.Log(string.Format("Max allowed position: {0}", device.Calibration.MaxPosition));
            logger.Log(string.Format("Resolution: {0}", device.Calibration.Resolution));

            logger.Log("Connecting to motor rail..");
            // A device that already reports connected is reused rather than connected again.
            if (!device.IsConnected)
            {
                device.Connect();
                logger.Log("Connected to  motor rail.");
                logger.Log(string.Format("Connected = {0}", device.IsConnected));
            }
            else
            {
                logger.Log("Device already connected - skipping connection.");
            }            
        }

        public void Dispose()
        {
            if (device.IsConnected)
            {
                logger.Log("MR: Disconnecting motor rail device " + device.SerialNumber);
                device.Disconnect();
            }
            else
            {
                logger.Log("MR: Skipping mr device disconnect -- already disconnected");
            }

        }

        public Dictionary<string, object> GetInfo(List<object> param)
        {
            return new Dictionary<string, object>
            {
                ["serial-number"] = device.SerialNumber, 
                ["platform-speed"] = (int) device.PlatformSpeed,
                ["calibration-unit"] = device.Calibration.UnitCalibration == Unit.inch ? "inch" : "milimeter",
                ["min-position"] = device.Calibration.MinPosition,
                ["max-position"] = device.Calibration.MaxPosition,
                ["resolution"] = device.Calibration.Resolution
            };
        }

        public Dictionary<string, object> ResetPosition(List<object> param)
        {
            try
            {
                logger.Log("Resetting motor rail position");
                device.Reset();

                return new Dictionary<string, object>();
            }
            catch (Exception e)
            {
                var msg = "Failed to reset motor rail: " + e.Message;
                logger.Log(msg);
                throw new ApplicationException(msg);
            }
        }

        public Dictionary<string, object> SetPosition(List<object> param)
        {
            // The unboxing cast sits before the try, so a missing or non-float argument is not
            // wrapped in the ApplicationException below.
            var position = (float) param[0];
            try
            {
                logger.Log(string.Format("Moving rail to position: {0} ...", position));

                device.SetPosition(position);

                var minPosition = position - positionThreshold;
                var maxPosition = position + positionThreshold;
                var lastPosition = float.NaN;

                //Rail motion is not instant.
                //Have to wait until it reaches desired position, or stops short of it
                while (device.Position < minPosition || device.Position > maxPosition)
                {
                    // lastPosition starts as NaN, which never compares equal, so the first pass
                    // cannot throw; after that an unchanged reading across one second means the
                    // rail stopped outside the window.
                    if (device.Position == lastPosition)
                        throw new ApplicationException(string.Format("motor rail stopped at position {0}", lastPosition));
                    lastPosition = device.Position;
                    Thread.Sleep(1000);
                }
                logger.Log("Motor rail motion complete");

                return new Dictionary<string, object>();
            }
            catch (Exception e)
            {
                // Wraps both the stall error and device errors, keeping the target position in the
                // message.
                var msg = string.Format("Failed to move motor rail at position {0}: ", position)
                          + e.Message;
                logger.Log(msg);
                throw new ApplicationException(msg);
            }
        }

        public Dictionary<string, object> GetPosition(List<object> param)
        {
            return new Dictionary<string, object>
            {
                ["position"] = device.Position
            };
        }

        public Dictionary<string, object> SetPlatformSpeed(List<object> arg)
        {
            try
            {
                // Unboxes the int argument directly to the PlatformSpeed enum; this cast is inside
                // the try, so a wrong argument is wrapped as well.
                var speed = (PlatformSpeed) arg[0];
                device.SetPlatformSpeed(speed);
            }
            catch (Exception e)
            {
                // Rethrown as a plain Exception whose message embeds the full text of the inner
                // exception, including its stack trace.
                throw new Exception(string.Format("Failed to set motor rail platform speed: {0}", e));
            }

            return new Dictionary<string, object>();
        }
    }
}
