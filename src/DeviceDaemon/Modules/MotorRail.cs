/*
 * Drives a motor rail through the RP2NUC API. The constructor picks the device with a matching
 * serial number, logs its calibration and connects. Dispose disconnects. SetPosition blocks,
 * polling once a second until the rail is within positionThreshold of the target or stops moving.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json;
using System.Threading;
using Inframet.RP2NUC.API;

namespace DeviceDaemon.Modules
{
    public class MotorRail : IControlDevice
    {
        private readonly Logger logger;
        private readonly IDevice device;
        public string Type => "MotorRail";

        /// <summary>
        /// Both reset keys map to the same handler. Like ClimateChamber, this builds a new
        /// dictionary on every read.
        /// </summary>
        public Dictionary<string, CommandDefinition> SupportedCommands => new Dictionary<string, CommandDefinition>
        {
            ["reset_poisition"] = new CommandDefinition(
                ResetPosition,
                new List<Type>()
            ),
            ["reset_position"] = new CommandDefinition(
                ResetPosition,
                new List<Type>()
            ),
            ["set_position"] = new CommandDefinition(
                SetPosition,
                new List<Type>
                {
                    typeof(float)   // position
                }
            ),
            ["get_position"] = new CommandDefinition(
                GetPosition,
                new List<Type>()
            ),
            ["get_info"] = new CommandDefinition(
                GetInfo,
                new List<Type>()
            )
        };
        // threshold to mitigate inaccuracies when setting rail position
        private readonly float positionThreshold = 5;

        /// <summary>
        /// The first device whose serial number matches wins. If none matches, ApplicationException
        /// is thrown before Connect is ever called.
        /// </summary>
        public MotorRail(Logger lg, string serialNumber)
        {
            logger = lg;
            var retriever = DeviceRetriever.Instance;
            retriever.RetrieveDevice(true);
            logger.Log($"Found <{retriever.Count}> motor rail instances.");
            foreach (var dev in retriever)
            {
                if(dev.SerialNumber == serialNumber)
                {
                    device = dev;
                    break;
                }
            }
            if(device == null)
            {
                throw new ApplicationException($"Failed to find motor rail device with SN <{serialNumber}>");
            }

            logger.Log($"SN: {device.SerialNumber}");
            logger.Log($"Calibration date: {device.Calibration.CalibrationTime}");
            logger.Log($"Min allowed position: {device.Calibration.MinPosition}");
            logger.Log($"Max allowed position: {device.Calibration.MaxPosition}");
            logger.Log($"Resolution: {device.Calibration.Resolution}");
            logger.Log("Connecting to motor rail..");
            device.Connect();
            logger.Log("Connected to  motor rail.");
        }

        public void Dispose()
        {
            device.Disconnect();
        }

        public Dictionary<string, object> GetInfo(List<object> param)
        {
            return new Dictionary<string, object>
            {
                ["serial-number"] = device.SerialNumber,
                ["platform-speed"] = (int)device.PlatformSpeed,
                ["calibration-unit"] = device.Calibration.UnitCalibration == Unit.Inch ? "inch" : "milimeter" ,
                ["min-position"] = device.Calibration.MinPosition,
                ["max-position"] = device.Calibration.MaxPosition,
                ["resolution"] = device.Calibration.Resolution
            };
        }

        /// <summary>
        /// Wraps any API failure in ApplicationException so the daemon reports it with context.
        /// </summary>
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
                string message = $"Failed to reset motor rail: " + e.Message;
                logger.Log(message);
                throw new ApplicationException(message);
            }
        }

        /// <summary>
        /// Example: target 100 is accepted once Position is within [95, 105]. lastPosition starts
        /// as NaN, which equals nothing, so the first pass never counts as a stall. Later, two
        /// identical readings one second apart outside the band throw.
        /// </summary>
        public Dictionary<string, object> SetPosition(List<object> param)
        {
            var position = (float)param[0];
            try
            {
                logger.Log($"Moving rail to position: {position} ...");
                device.SetPosition(position);
                var lowerValBound = position - positionThreshold;
                var upperValBound = position + positionThreshold;
                var lastPosition = float.NaN;
                while (device.Position < lowerValBound || device.Position > upperValBound)
                { // sleep between checks to reduce load on daemon.
                    if (device.Position == lastPosition)
                    {
                        throw new ApplicationException($"motor rail stopped at position {lastPosition}");
                    }
                    lastPosition = device.Position;
                    Thread.Sleep(1000);
                }
                logger.Log($"Motor rail motion complete");
                return new Dictionary<string, object>(); 
            }
            catch (Exception e)
            {
                string message = $"Failed to move motor rail at position {position}: " + e.Message;
                logger.Log(message);
                throw new ApplicationException(message);
            }
        }

        public Dictionary<string, object> GetPosition(List<object> param)
        {
            return new Dictionary<string, object>
            {
                ["position"] = device.Position,
            };
        }
    }
}
