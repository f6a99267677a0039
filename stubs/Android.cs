// Stand-in for Android, the phone's OS and its GPS (Android.Content, Android.Locations, Android.OS,
// Java.Lang): not the platform, only the members the driver calls, plus the device's side on
// LocationManager (switch the GPS provider, deliver a fix, report satellites) for a caller that
// plays the phone.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Locations;
using Android.OS;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Android.OS
{
    public class Looper
    {
    }

    /// <summary>Runs each posted action at once on the caller's thread.</summary>
    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper)
        {
        }

        public bool Post(Action action)
        {
            action();
            return true;
        }
    }

    /// <summary>Values by key; a missing key or a value of another type reads as the default.</summary>
    public class Bundle
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool ContainsKey(string key) => values.ContainsKey(key);

        public void PutInt(string key, int value) => values[key] = value;

        public void PutFloat(string key, float value) => values[key] = value;

        public void PutIntArray(string key, int[] value) => values[key] = value;

        public void PutBooleanArray(string key, bool[] value) => values[key] = value;

        public int GetInt(string key) => values.TryGetValue(key, out object value) && value is int i ? i : 0;

        public float GetFloat(string key) => GetFloat(key, 0f);

        public float GetFloat(string key, float defaultValue) =>
            values.TryGetValue(key, out object value) && value is float f ? f : defaultValue;

        public int[] GetIntArray(string key) => values.TryGetValue(key, out object value) ? value as int[] : null;

        public bool[] GetBooleanArray(string key) => values.TryGetValue(key, out object value) ? value as bool[] : null;
    }
}

namespace Android.Content
{
    /// <summary>The application's context; its location service is this phone's LocationManager.</summary>
    public class Context
    {
        public const string LocationService = "location";

        private readonly LocationManager locationManager = new LocationManager();

        public Looper MainLooper { get; } = new Looper();

        public object GetSystemService(string name) => name == LocationService ? locationManager : null;
    }
}

namespace Android.Locations
{
    public enum Availability
    {
    }

    public enum GpsEvent
    {
        SatelliteStatus = 4
    }

    /// <summary>A fix; Extras stays null when the fix carries none, as on Android.</summary>
    public class Location
    {
        private double altitude;

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public long Time { get; set; }
        public Bundle Extras { get; set; }
        public bool HasAltitude { get; private set; }

        public double Altitude
        {
            get { return altitude; }
            set { altitude = value; HasAltitude = true; }
        }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
    }

    public record GpsSatellite(int Prn, float Elevation, float Azimuth, float Snr, bool Used)
    {
        public bool UsedInFix() => Used;
    }

    public class GpsStatus
    {
        public interface IListener
        {
            void OnGpsStatusChanged(GpsEvent gpsEvent);
        }

        internal GpsStatus(IEnumerable<GpsSatellite> satellites)
        {
            Satellites = satellites;
        }

        public IEnumerable<GpsSatellite> Satellites { get; }
    }

    public static class IterableExtensions
    {
        public static IEnumerable<T> ToEnumerable<T>(this IEnumerable<T> items) => items;
    }

    public class LocationManager
    {
        public const string GpsProvider = "gps";

        private readonly HashSet<ILocationListener> locationListeners = new HashSet<ILocationListener>();
        private readonly HashSet<GpsStatus.IListener> statusListeners = new HashSet<GpsStatus.IListener>();
        private GpsSatellite[] satellites = new GpsSatellite[0];

        /// <summary>The device's side: whether the user has switched the GPS provider on.</summary>
        public bool GpsEnabled { get; set; }

        public bool IsProviderEnabled(string provider) => provider == GpsProvider && GpsEnabled;

        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener) =>
            locationListeners.Add(listener);

        public void RemoveUpdates(ILocationListener listener) => locationListeners.Remove(listener);

        public void AddGpsStatusListener(GpsStatus.IListener listener) => statusListeners.Add(listener);

        public void RemoveGpsStatusListener(GpsStatus.IListener listener) => statusListeners.Remove(listener);

        /// <summary>The satellites of the last status report; the status passed in is not reused.</summary>
        public GpsStatus GetGpsStatus(GpsStatus status) => new GpsStatus(satellites);

        /// <summary>The device's side: a new fix reaches every registered location listener.</summary>
        public void DeliverLocation(Location location)
        {
            foreach (ILocationListener listener in locationListeners.ToArray())
            {
                listener.OnLocationChanged(location);
            }
        }

        /// <summary>The device's side: a satellite status report reaches every GPS status listener.</summary>
        public void ReportSatellites(params GpsSatellite[] satellites)
        {
            this.satellites = satellites;
            foreach (GpsStatus.IListener listener in statusListeners.ToArray())
            {
                listener.OnGpsStatusChanged(GpsEvent.SatelliteStatus);
            }
        }
    }
}
