/*
 * Stand-in for the Inframet RP2NUC motor rail SDK (not served by any registry). It simulates the rails
 * that are plugged in: their serial numbers come, comma-separated, from the environment variable
 * INFRAMET_RAILS. Only the members that the daemons call are here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Inframet.BlackbodyDriver;
using Inframet.RP2NUC.API;

namespace Inframet.RP2NUC.API
{
    public enum Unit
    {
        Millimetre,
        inch,
        Inch = inch,
    }

    public enum PlatformSpeed
    {
        Slow,
        Normal,
        Fast,
    }

    public class Calibration
    {
        public DateTime CalibrationTime { get; } = new DateTime(2024, 1, 15);
        public float MinPosition => 0.0f;
        public float MaxPosition => 1000.0f;
        public float Resolution => 0.05f;
        public Unit UnitCalibration => Unit.Millimetre;
    }

    public interface IDevice
    {
        string SerialNumber { get; }
        bool IsConnected { get; }
        Calibration Calibration { get; }
        float Position { get; }
        PlatformSpeed PlatformSpeed { get; }
        void Connect();
        void Disconnect();
        void Reset();
        void SetPosition(float position);
        void SetPlatformSpeed(PlatformSpeed speed);
    }

    public class DeviceRetriever : IEnumerable<IDevice>
    {
        private readonly List<IDevice> devices = new List<IDevice>();

        public static DeviceRetriever Instance { get; } = new DeviceRetriever();

        public int Count => devices.Count;

        public IDevice this[int index] => devices[index];

        /* Adds the rails plugged in since the last search; those found before keep their state. */
        public void RetrieveDevice(bool asynchronous)
        {
            foreach (string sn in Settings.SerialNumbers("INFRAMET_RAILS"))
            {
                if (!devices.Any(d => d.SerialNumber == sn))
                {
                    devices.Add(new SimulatedRail(sn));
                }
            }
        }

        public IEnumerator<IDevice> GetEnumerator()
        {
            return devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Inframet.RP2NUC
{
    public class SimulatedRail : IDevice
    {
        public SimulatedRail(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public string SerialNumber { get; }
        public bool IsConnected { get; private set; }
        public Calibration Calibration { get; } = new Calibration();
        public float Position { get; private set; }
        public PlatformSpeed PlatformSpeed { get; private set; } = PlatformSpeed.Normal;

        public void Connect()
        {
            IsConnected = true;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        public void Reset()
        {
            Position = Calibration.MinPosition;
        }

        public void SetPosition(float position)
        {
            if (position < Calibration.MinPosition || position > Calibration.MaxPosition)
            {
                throw new ArgumentOutOfRangeException(nameof(position),
                    $"Position {position} is outside of [{Calibration.MinPosition} - {Calibration.MaxPosition}]");
            }
            Position = position;
        }

        public void SetPlatformSpeed(PlatformSpeed speed)
        {
            PlatformSpeed = speed;
        }
    }
}
