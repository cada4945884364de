/*
 * Stand-in for the Inframet blackbody SDK (not served by any registry). It simulates the blackbodies
 * that are plugged in: their serial numbers come, comma-separated, from the environment variable
 * INFRAMET_BLACKBODIES. Only the members that the daemons call are here.
 */
using System;
using System.Linq;
using Inframet.BlackbodyDriver.Config;
using Inframet.BlackbodyDriver.Control;

namespace Inframet.BlackbodyDriver
{
    public class Blackbody
    {
        /* The simulated background (ambient) temperature. */
        private const float Ambient = 25.0f;
        private bool connected;

        private Blackbody(string serialNumber)
        {
            Information = new Information(serialNumber);
            Sensors = new Sensors(new Sensor(EmitterTemperature), new Sensor(() => connected ? Ambient : float.NaN));
        }

        public Information Information { get; }
        public Controller Controller { get; } = new Controller();
        public Sensors Sensors { get; }
        public bool IsInitialized => connected;

        public static Blackbody[] FindAvailable(ref bool foundAll)
        {
            foundAll = true;
            return Settings.SerialNumbers("INFRAMET_BLACKBODIES").Select(sn => new Blackbody(sn)).ToArray();
        }

        public void Connect()
        {
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
        }

        private float EmitterTemperature()
        {
            if (!connected)
            {
                return float.NaN;
            }
            switch (Controller.Mode)
            {
                case ControllerMode.Absolute:
                    // The emitter reads the set point as soon as Set is called; a physical
                    // emitter's measured temperature reaches the set point only over time.
                    return Controller.Temperature;
                case ControllerMode.Differential:
                    return Ambient + Controller.Temperature;
                default:
                    return Ambient;
            }
        }
    }

    public class Sensor
    {
        private readonly Func<float> read;

        public Sensor(Func<float> read)
        {
            this.read = read;
        }

        public float Temperature => read();
    }

    public class Sensors
    {
        public Sensors(Sensor emitter, Sensor background)
        {
            Emitter = emitter;
            Background = background;
        }

        public Sensor Emitter { get; }
        public Sensor Background { get; }
    }

    internal static class Settings
    {
        /* Serial numbers of the simulated devices, from a comma-separated environment variable. */
        internal static string[] SerialNumbers(string variable)
        {
            return (Environment.GetEnvironmentVariable(variable) ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(sn => sn.Trim())
                .ToArray();
        }
    }
}

namespace Inframet.BlackbodyDriver.Control
{
    public enum ControllerMode
    {
        Idle,
        Absolute,
        Differential,
        AbsoluteTemperature = Absolute,
        DifferentialTemperature = Differential,
    }

    public class Controller
    {
        public ControllerMode Mode { get; private set; } = ControllerMode.Idle;
        public float Temperature { get; private set; }

        public void Set(ControllerMode mode, float temperature)
        {
            Mode = mode;
            Temperature = temperature;
        }
    }
}

namespace Inframet.BlackbodyDriver.Config
{
    public class Range
    {
        public Range(float minimum, float maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public float Minimum { get; }
        public float Maximum { get; }

        public bool Contains(float value)
        {
            return value >= Minimum && value <= Maximum;
        }

        public override string ToString()
        {
            return $"[{Minimum} - {Maximum}]";
        }
    }

    public class Capabilities
    {
        public float Emissivity => 0.97f;
        public Range OperatingTemperature { get; } = new Range(0.0f, 40.0f);
        public Range AbsoluteTemperature { get; } = new Range(5.0f, 150.0f);
        public Range DifferentialTemperature { get; } = new Range(-15.0f, 100.0f);
    }

    public class Information
    {
        public Information(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public string SerialNumber { get; }
        public string ModelDescription => "Inframet blackbody (simulated)";
        public Version MemoryVersion { get; } = new Version(1, 0);
        public Capabilities Capabilities { get; } = new Capabilities();
    }
}
