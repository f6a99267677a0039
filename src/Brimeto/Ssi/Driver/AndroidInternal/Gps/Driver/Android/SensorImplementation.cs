/*
 * Listens to Android's GPS location provider and GPS status callbacks and turns each fix and
 * satellite list into SSI positioning observations and satellite updates. Connect stores the
 * context, fetches the LocationManager on the context's main looper and waits up to five seconds
 * for it, then requires the GPS provider to be enabled. The start and stop methods set a flag,
 * then post the Android registration work to the main thread. Location updates stay registered
 * while either the positioning flag or the satellite flag is set. Connect must come before any
 * start or stop call, because posting needs the stored context's main looper.
 */
using System;
using System.Threading;
using Android.Locations;
using Android.OS;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.Exceptions;
using Brimeto.Ssi.Interfaces.Gnss;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.Interfaces.Gnss.Satellites;
using Location = Android.Locations.Location;
using PositioningObservationEventArgs = Brimeto.Ssi.Interfaces.Gnss.Positioning.PositioningObservationEventArgs;
using SatelliteUpdateEventArgs = Brimeto.Ssi.Interfaces.Gnss.Satellites.SatelliteUpdateEventArgs;

namespace Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android
{
    public sealed class SensorImplementation : Java.Lang.Object,
        global::Android.Locations.ILocationListener,
        global::Android.Locations.GpsStatus.IListener
    {
        private const string ProviderName = LocationManager.GpsProvider;
        private global::Android.Content.Context _context;
        private LocationManager _locationManager;
        /// <summary>
        /// Read by StartImpl and StopImpl when the posted action runs, not when it is posted.
        /// Setting the flag before posting is what lets those actions decide whether to register or
        /// unregister.
        /// </summary>
        private bool _positioningActive;
        private bool _satelliteStreamingActive;
        private bool SatellitesOrPositionActive
        {
            get { return _positioningActive || _satelliteStreamingActive; }
        }

        /// <summary>
        /// Throws ArgumentNullException on a null context before anything else is changed.
        /// </summary>
        public void Connect(global::Android.Content.Context context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            Connect();
        }

        /// <summary>
        /// The stops only run while a context is stored, because Execute needs it. A second
        /// Disconnect, or one before Connect, just leaves the context null.
        /// </summary>
        public void Disconnect()
        {
            if (_context != null)
            {
                StopSatelliteStreaming();
                StopPositioning();
            }

            _context = null;
        }

        /// <summary>
        /// The lookup is posted to the main looper and this thread blocks on the signal. Calling
        /// this from the main thread would block the looper that must run the posted action, so the
        /// wait would time out.
        /// </summary>
        private void Connect()
        {
            using (ManualResetEvent completionSignal = new ManualResetEvent(false))
            {
                Execute(
                    () =>
                    {
                        _locationManager = (LocationManager) _context.
                            GetSystemService(global::Android.Content.Context.LocationService);
                        completionSignal.Set();
                    });
                // On timeout, OperationTimeoutException is thrown and _locationManager may still
                // be null.
                if (!completionSignal.WaitOne(5000))
                    throw new OperationTimeoutException("Failed to retrieve the location service!");

                // Check is supported
                if (!_locationManager.IsProviderEnabled(LocationManager.GpsProvider))
                {
                    throw new OperationNotSupportedException(
                        "The operation requires the GPS provider to be enabled!");
                }
            }
        }

        private static double DegreeToRadian(double degree)
        {
            return degree * 2.0 * Math.PI / 360.0;
        }

        private void Start()
        {
            Execute(StartImpl);
        }

        private void Stop()
        {
            Execute(StopImpl);
        }

        /// <summary>
        /// Posting returns at once, so the action runs later on the main thread, and its exceptions
        /// surface there, not to the caller. Actions posted through the same looper run in the
        /// order they were posted.
        /// </summary>
        private void Execute(Action action)
        {
            global::Android.OS.Handler handler = new global::Android.OS.Handler(_context.MainLooper);
            try
            {
                handler.Post(action);
            }
            finally
            {  
                handler.Dispose();
            }
        }

        public bool HasSsiPositioning => true;

        public event EventHandler<PositioningObservationEventArgs> NewPositioningObservations;

        /// <summary>
        /// StartImpl registers for location updates when it runs, because the flag is set first.
        /// </summary>
        public void StartPositioning()
        {
            _positioningActive = true;
            Start();
        }

        /// <summary>
        /// The unregister happens only if satellite streaming is also off when StopImpl runs.
        /// Example: stopping positioning while streaming satellites keeps location updates flowing.
        /// </summary>
        public void StopPositioning()
        {
            _positioningActive = false;
            Stop();
        }

        private void OnNewPositioningObservations(
            Interfaces.Gnss.Coordinates coordinates, DateTime gpsTime, int numOfSatellites)
        {
        }

        /// <summary>
        /// Both capabilities report true, since this one returns the positioning value.
        /// </summary>
        public bool HasSsiSatellites => HasSsiPositioning;

        /// <summary>
        /// Is triggered when a new satellite update is available
        /// </summary>
        public event EventHandler<SatelliteUpdateEventArgs> NewSatelliteValues;

        /// <summary>
        /// Location updates are started as well, because fixes can also carry satellite arrays in
        /// their extras. The status listener is added after StartImpl on the same looper.
        /// </summary>
        public void StartSatelliteStreaming()
        {
            _satelliteStreamingActive = true;
            Start();
            Execute(RequestGpsStatusUpdates);
        }

        /// <summary>
        /// Clearing the flag before posting StopImpl means location updates survive if positioning
        /// is still active.
        /// </summary>
        public void StopSatelliteStreaming()
        {
            _satelliteStreamingActive = false;
            Stop();
            Execute(RemoveGpsStatusUpdates);
        }

        /// <summary>
        /// Only runs while someone is subscribed. The satellite list is read fresh from the
        /// LocationManager, and the event argument itself is not used.
        /// </summary>
        private void OnSatelliteInfoChanged(GpsEvent gpsEvent)
        {
            EventHandler<SatelliteUpdateEventArgs> h = NewSatelliteValues;
            if (h == null) return;

            SatelliteContainer gpsSatellites = new SatelliteContainer();
            foreach (GpsSatellite androidSatellite in _locationManager.GetGpsStatus(null).Satellites.ToEnumerable())
            {
                DriverCommon.Interfaces.Gnss.Satellites.Satellite satellite = ToSatellite(androidSatellite);
                if (satellite == null)
                    continue;

                gpsSatellites.Add(satellite);
            }

            h(this, new SatelliteUpdateEventArgs(gpsSatellites));
        }

        private static DriverCommon.Interfaces.Gnss.Satellites.Satellite ToSatellite(GpsSatellite satellite)
        {
            // PRNs that TryGetTypeAndNumber rejects give null, and the caller skips those
            // satellites.
            if (!TryGetTypeAndNumber(satellite.Prn, out SatelliteType type, out char typeChar, out int number))
                return null;

            DriverCommon.Interfaces.Gnss.Satellites.Satellite gpsSatellite = new DriverCommon.Interfaces.Gnss.Satellites.Satellite
            {
                Azimuth = DegreeToRadian(satellite.Azimuth),
                Elevation = DegreeToRadian(satellite.Elevation),
                Enabled = true,
                Number = number,
                SatelliteType = type,
                SatelliteTypeChar = typeChar,
                SNR1 = satellite.Snr,
                Used = satellite.UsedInFix()
            };
            return gpsSatellite;
        }

        /// <summary>
        /// Maps a PRN range to a constellation, letter and number. Examples: 12 gives GPS 12, 40
        /// gives SBAS 127 (40 + 87), 70 gives GLONASS 6, 210 gives BeiDou 10, and 195 gives QZSS
        /// 195 unchanged. A PRN such as 100 or 0 falls through and returns false with number -1.
        /// </summary>
        private static bool TryGetTypeAndNumber(int prn, out SatelliteType type, out char typeChar, out int number)
        {
            if ((prn >= 1) && (prn <= 32))
            {
                type = SatelliteType.Gps;
                typeChar = 'G';
                number = prn;
                return true;
            }

            if ((prn >= 33) && (prn <= 64))
            {
                type = SatelliteType.Sbas;
                typeChar = 'S';
                number = prn + 87;
                return true;
            }

            if ((prn >= 65) && (prn <= 96))
            {
                type = SatelliteType.Glonass;
                typeChar = 'R';
                number = prn - 64;
                return true;
            }

            if ((prn >= 193) && (prn <= 200))
            {
                type = SatelliteType.Qzss;
                typeChar = 'Q';
                number = prn; //https://developer.android.com/reference/android/location/GnssStatus.html#getSvid(int)
                return true;
            }

            if ((prn >= 201) && (prn <= 235))
            {
                type = SatelliteType.Beidou;
                typeChar = 'B';
                number = prn - 200;
                return true;
            }

            type = default(SatelliteType);
            typeChar = '\0';
            number = -1;
            return false;
        }

        /// <summary>
        /// Coordinates go from degrees to radians, for example 180 becomes π. A missing altitude
        /// becomes 0.
        /// </summary>
        public void OnLocationChanged(Location location)
        {
            Interfaces.Gnss.Coordinates coordinates = new Interfaces.Gnss.Coordinates(DegreeToRadian(location.Longitude),
                DegreeToRadian(location.Latitude), location.HasAltitude ? location.Altitude : 0);

            // A missing extras bundle or missing satellites key gives a count of 0 rather than
            // failing.
            bool hasSatellitesValue = location.Extras != null && location.Extras.ContainsKey("satellites");
            int satellites = hasSatellitesValue ? location.Extras.GetInt("satellites") : 0;

            // The fix time is treated as milliseconds since the Unix epoch.
            DateTime gpsTime = DateTime.UnixEpoch.AddMilliseconds(location.Time);

            EventHandler<PositioningObservationEventArgs> h = NewPositioningObservations;
            if (h != null)
            {
                ObservationContainer observations = new ObservationContainer();
                try
                {
                    // If Extras is null this throws, and the catch records Invalid. A missing key
                    // reads as 0, so it also falls to the default branch, as do any values other
                    // than 2, 4 and 5.
                    switch (location.Extras.GetInt("diffStatus"))
                    {
                        case 4: //SE_DIFF_FLOAT
                            observations.Add(new SolutionTypeObservation(SolutionType.Float));
                            break;
                        case 2: //SE_DIFF_FIX
                            observations.Add(new SolutionTypeObservation(SolutionType.SingleFrequencyCodeSolution));
                            break;
                        case 5: //SE_DIFF_NARROW
                            observations.Add(new SolutionTypeObservation(SolutionType.Fixed));
                            break;
                        default: //SE_DIFF_NONE
                            observations.Add(new SolutionTypeObservation(SolutionType.Invalid));
                            break;
                    }
                }
                catch
                {
                    //SolutionType not present
                    observations.Add(new SolutionTypeObservation(SolutionType.Invalid));
                }

                // Coordinates, satellite count and time are added on every fix. The optional
                // values after this are each guarded separately, so one failing read does not drop
                // the others.
                observations.Add(new CoordinateObservation(coordinates));
                observations.Add(new SatellitesObservation(satellites));
                observations.Add(new GpsTimeObservation(gpsTime, 0));

                // NaN is the default for a missing key, so a DOP observation is added only when
                // all three values are present.
                try
                {
                    // DOP
                    float hdop = location.Extras.GetFloat("hdop", float.NaN);
                    float pdop = location.Extras.GetFloat("pdop", float.NaN);
                    float vdop = location.Extras.GetFloat("vdop", float.NaN);

                    if ((!float.IsNaN(hdop)) && (!float.IsNaN(vdop)) && (!float.IsNaN(pdop)))
                    {
                        observations.Add(new DilutionOfPrecisionObservation(hdop, vdop, pdop));
                    }
                }
                catch
                {
                }

                try
                {
                    // CorrectionAge
                    if (location.Extras.ContainsKey("diffAge"))
                    {
                        // The age value is read as seconds, for example 1.5 gives a span of 1.5
                        // seconds.
                        observations.Add(
                            new CorrectionAgeObservation(TimeSpan.FromSeconds(location.Extras.GetFloat("diffAge"))));
                    }
                }
                catch
                {
                }

                try
                {
                    // Precision
                    float hrms = location.Extras.GetFloat("hrms", float.NaN);
                    float vrms = location.Extras.GetFloat("vrms", float.NaN);

                    // Both horizontal and vertical values must be present, or no precision
                    // observation is added.
                    if ((!float.IsNaN(hrms)) && (!float.IsNaN(vrms)))
                    {
                        observations.Add(new PrecisionObservation(hrms, vrms));
                    }
                }
                catch
                {
                }

                try
                {
                    // Undulation
                    if (location.Extras.ContainsKey("undulation"))
                    {
                        // Added only when the key exists, with an empty string as the second
                        // argument.
                        observations.Add(
                            new GeoidUndulationObservation(location.Extras.GetFloat("undulation"), string.Empty));
                    }
                }
                catch
                {
                }

                // The positioning event fires before satellites are parsed, so failures in the
                // satellite block below never stop it.
                h(this, new PositioningObservationEventArgs(observations));
                try
                {
                    EventHandler<SatelliteUpdateEventArgs> satelliteHandler = NewSatelliteValues;
                    if (satelliteHandler != null)
                    {
                        // All six keys are required. If any is missing, no satellite event comes
                        // from this fix.
                        if (location.Extras.ContainsKey("satellitesView") &&
                            location.Extras.ContainsKey("satellitesId") &&
                            location.Extras.ContainsKey("satellitesElv") &&
                            location.Extras.ContainsKey("satellitesAzm") &&
                            location.Extras.ContainsKey("satellitesSnr") &&
                            location.Extras.ContainsKey("satellitesUse"))
                        {
                            // The count sets how far each parallel array is indexed. If any array
                            // is shorter, the index exception is swallowed by the catch below and
                            // this fix raises no satellite event.
                            int satellitesView = location.Extras.GetInt("satellitesView");
                            int[] satelliteId = location.Extras.GetIntArray("satellitesId");
                            int[] satelliteElevation = location.Extras.GetIntArray("satellitesElv");
                            int[] satelliteAzimuth = location.Extras.GetIntArray("satellitesAzm");
                            int[] satelliteSignalToNoiseRatio = location.Extras.GetIntArray("satellitesSnr");
                            bool[] satelliteIsUsed = location.Extras.GetBooleanArray("satellitesUse");
                            SatelliteContainer gpsSatellites = new SatelliteContainer();
                            for (int i = 0; i < satellitesView; ++i)
                            {
                                // Entries whose id maps to no constellation are skipped, so the
                                // container can hold fewer than satellitesView entries.
                                if (!TryGetTypeAndNumber(satelliteId[i], out SatelliteType type, out char typeChar, out int number))
                                    continue;

                                DriverCommon.Interfaces.Gnss.Satellites.Satellite satellite =
                                    new DriverCommon.Interfaces.Gnss.Satellites.Satellite
                                    {
                                        Number = number,
                                        Elevation = DegreeToRadian(satelliteElevation[i]),
                                        Azimuth = DegreeToRadian(satelliteAzimuth[i]),
                                        SNR1 = satelliteSignalToNoiseRatio[i],
                                        Enabled = true,
                                        Used = satelliteIsUsed[i],
                                        SatelliteType = type,
                                        SatelliteTypeChar = typeChar
                                    };
                                gpsSatellites.Add(satellite);
                            }

                            satelliteHandler(this, new SatelliteUpdateEventArgs(gpsSatellites));
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Provider enable and disable changes are ignored, so a provider disabled after Connect is
        /// not reported here.
        /// </summary>
        public void OnProviderDisabled(string provider)
        {
        }

        public void OnProviderEnabled(string provider)
        {
        }

        public void OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }

        public void OnGpsStatusChanged(GpsEvent gpsEvent)
        {
            // Other GPS event kinds, such as first fix or start and stop, are ignored.
            if (gpsEvent == GpsEvent.SatelliteStatus)
            {
                OnSatelliteInfoChanged(gpsEvent);
            }
        }

        private void StartImpl()
        {
            // Zero minimum time and zero distance ask for every fix the GPS provider produces. The
            // check runs on the main thread, so a start undone by a later stop before this runs
            // registers nothing.
            if (SatellitesOrPositionActive)
                _locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 0, 0.0f, this);
        }

        private void StopImpl()
        {
            // Unregisters only when neither flag is set at run time. A stop followed quickly by a
            // restart therefore leaves the listener registered.
            if (!SatellitesOrPositionActive)
                _locationManager.RemoveUpdates(this);
        }

        private void RequestGpsStatusUpdates()
        {
            // Satellite status callbacks arrive through OnGpsStatusChanged once this listener is
            // added.
            _locationManager.AddGpsStatusListener(this);
        }

        private void RemoveGpsStatusUpdates()
        {
            _locationManager.RemoveGpsStatusListener(this);
        }
    }
}
