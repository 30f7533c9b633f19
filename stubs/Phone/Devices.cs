// Stand-in for the phone's device APIs (Microsoft.Phone.Info, Microsoft.Devices, .Sensors,
// System.Device.Location): a fixed device identity, an emulator device type, a vibration
// controller that records each start and refuses more than 5 s as the phone does, and an
// accelerometer whose readings come from the host (Accelerometer.Report).
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        private static readonly Dictionary<string, object> properties = new Dictionary<string, object>
        {
            { "DeviceUniqueId", new byte[] { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F, 0x60, 0x71, 0x82, 0x93, 0xA4, 0xB5, 0xC6, 0xD7, 0xE8, 0xF9, 0x01, 0x12, 0x23, 0x34 } },
            { "DeviceName", "StandInPhone" },
            { "DeviceManufacturer", "StandInMaker" },
            { "DeviceFirmwareVersion", "2.0.0.0" },
            { "DeviceHardwareVersion", "1.0.0.0" },
        };

        public static object GetValue(string propertyName)
        {
            object value = properties[propertyName];
            byte[] bytes = value as byte[];
            return bytes != null ? bytes.Clone() : value;
        }
    }
}

namespace Microsoft.Devices
{
    public enum DeviceType { Emulator, Device }

    public static class Environment
    {
        public static DeviceType DeviceType { get { return DeviceType.Emulator; } }
    }

    public sealed class VibrateController
    {
        private static readonly VibrateController defaultController = new VibrateController();

        public static VibrateController Default { get { return defaultController; } }

        /// <summary>Each vibration the phone started, with its length.</summary>
        public static readonly List<TimeSpan> Vibrations = new List<TimeSpan>();

        public void Start(TimeSpan duration)
        {
            if (duration < TimeSpan.Zero || duration > TimeSpan.FromSeconds(5))
                throw new ArgumentOutOfRangeException("duration");
            lock (Vibrations)
                Vibrations.Add(duration);
        }
    }
}

namespace Microsoft.Devices.Sensors
{
    public class AccelerometerReadingEventArgs : EventArgs
    {
        public double X { get; internal set; }

        public double Y { get; internal set; }

        public double Z { get; internal set; }
    }

    public sealed class Accelerometer
    {
        private static readonly List<Accelerometer> running = new List<Accelerometer>();

        public event EventHandler<AccelerometerReadingEventArgs> ReadingChanged;

        /// <summary>
        /// Each Start adds another entry, so an accelerometer started twice gets every Report twice
        /// until it is stopped twice, unlike the phone's sensor.
        /// </summary>
        public void Start()
        {
            lock (running)
                running.Add(this);
        }

        public void Stop()
        {
            lock (running)
                running.Remove(this);
        }

        /// <summary>How many accelerometers are started now.</summary>
        public static int Running { get { lock (running) return running.Count; } }

        /// <summary>Host hook: a reading reaches each started accelerometer, on a sensor thread.</summary>
        public static void Report(double x, double y, double z)
        {
            Accelerometer[] started;
            lock (running)
                started = running.ToArray();
            foreach (Accelerometer accelerometer in started)
                if (accelerometer.ReadingChanged != null)
                    accelerometer.ReadingChanged(accelerometer, new AccelerometerReadingEventArgs { X = x, Y = y, Z = z });
        }
    }
}

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        /// <summary>
        /// Latitude and longitude are not range-checked here. .NET's GeoCoordinate throws
        /// ArgumentOutOfRangeException for a latitude outside -90 to 90 or a longitude outside -180
        /// to 180.
        /// </summary>
        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            HorizontalAccuracy = VerticalAccuracy = Speed = Course = Altitude = double.NaN;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double HorizontalAccuracy { get; set; }
        public double VerticalAccuracy { get; set; }
        public double Speed { get; set; }
        public double Course { get; set; }
        public double Altitude { get; set; }

        public bool IsUnknown { get { return double.IsNaN(Latitude) || double.IsNaN(Longitude); } }
    }
}
