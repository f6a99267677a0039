/*
 * xUnit tests that run the real Driver and Sensor against the Android classes of this program,
 * with the test code playing the phone. The constructor gets the LocationManager with GPS switched
 * on and builds a Sensor without the licence check. Connect() then connects it and appends every
 * positioning and satellite event to two lists. Tests feed fixes through DeliverLocation and
 * satellite reports through ReportSatellites, then assert on those lists which events got through,
 * in what order, and how extras, degrees and PRNs became observations and satellites. A stream
 * must be started on its interface before its events are recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Locations;
using Android.OS;
using Brimeto.Ssi;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.Exceptions;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.Interfaces.Gnss.Satellites;
using Xunit;

public class DriverTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets its own Context, phone,
    /// sensor and event lists.
    /// </summary>
    private readonly Context context = new Context();
    /// <summary>
    /// The LocationManager that the driver also reaches through the Context; tests call its
    /// device-side members to deliver fixes and satellite reports.
    /// </summary>
    private readonly LocationManager phone;
    private readonly Sensor sensor;
    /// <summary>
    /// Each positioning event's container, in arrival order; tests assert counts and contents on
    /// it.
    /// </summary>
    private readonly List<ObservationContainer> positions = new List<ObservationContainer>();
    private readonly List<SatelliteContainer> satelliteUpdates = new List<SatelliteContainer>();
    /// <summary>
    /// Set only by Connect(); null in tests that connect by other means.
    /// </summary>
    private SsiPositioningBase positioning;
    private SsiSatellitesBase satellites;

    public DriverTests()
    {
        phone = (LocationManager)context.GetSystemService(Context.LocationService);
        // GPS starts switched on; ConnectNeedsTheGpsProvider turns it off before connecting.
        phone.GpsEnabled = true;
        // The SDK creates the driver through its private constructor; no licence exists here, so
        // the sensor is made as Driver.CreateSensorInternal makes it.
        var driver = (Driver)Activator.CreateInstance(typeof(Driver),
            BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null }, null);
        sensor = new Sensor(driver, new SensorImplementation());
    }

    /// <summary>
    /// Settings(null) gives a parameter whose Context is null, one of the bad settings in
    /// ConnectWithBadSettingsLeavesTheSensorDisconnected.
    /// </summary>
    private ConnectionSettings Settings(object androidContext)
    {
        var parameter = (IConnectionParameterAndroidServiceSettings)sensor.CreateConnectionParameter(
            ConnectionParameterType.ConnectionParameterAndroidServiceSettings);
        parameter.Context = androidContext;
        return new ConnectionSettings(parameter);
    }

    /// <summary>
    /// Connects, fetches both interfaces and subscribes the recording handlers, but starts no
    /// stream; each test starts the streams it needs.
    /// </summary>
    private void Connect()
    {
        sensor.Connect(Settings(context));
        positioning = sensor.GetInterface<SsiPositioningBase>();
        satellites = sensor.GetInterface<SsiSatellitesBase>();
        positioning.NewPositioningObservations += (sender, e) => positions.Add(e.Observations);
        satellites.SatellitesUpdate += (sender, e) => satelliteUpdates.Add(e.SatelliteContainer);
    }

    private static Location Fix(Bundle extras)
    {
        // Worked numbers: latitude 45° is expected as π/4 rad and longitude -90° as -π/2. Time is
        // the value from which FixWithEveryExtraGivesEachObservation expects its
        // GpsTimeObservation.
        return new Location { Latitude = 45, Longitude = -90, Time = 1600000000000, Extras = extras };
    }

    /// <summary>
    /// Two satellites in parallel arrays, ids 12 and 300, with satellitesView chosen by the caller;
    /// FixSatelliteArraysGiveSatellitesOnlyWhileSatellitesStream expects only satellite 12 from a
    /// view of 2.
    /// </summary>
    private static Bundle SatelliteArrays(int satellitesView)
    {
        var extras = new Bundle();
        extras.PutInt("satellitesView", satellitesView);
        extras.PutIntArray("satellitesId", new[] { 12, 300 });
        extras.PutIntArray("satellitesElv", new[] { 90, 10 });
        extras.PutIntArray("satellitesAzm", new[] { 180, 20 });
        extras.PutIntArray("satellitesSnr", new[] { 41, 15 });
        extras.PutBooleanArray("satellitesUse", new[] { true, false });
        return extras;
    }

    [Fact]
    public void DriverInformationComesFromTheSensorDriverAttribute()
    {
        var attribute = typeof(Driver).GetCustomAttribute<SensorDriverAttribute>();
        // Reads the information the same way Program does: the attribute names the type, and a
        // non-public constructor is allowed.
        var information = (IDriverInformation)Activator.CreateInstance(attribute.DriverInformationType, true);
        Assert.Equal("Brimeto Controller GPS", information.DisplayName);
        Assert.Equal("AndroidInternalGPS", information.LicenseName);

        Assembly assembly = typeof(Driver).Assembly;
        Assert.Equal("Brimeto Inc.", assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company);
        Attribute version = Assert.Single(assembly.GetCustomAttributes(), a => a.GetType().Name == "VersionAttribute");
        // Ties the version the driver reports to the assembly's VersionAttribute, which
        // AssemblyInfo fills from BuildInfo.InformationalVersion.
        Assert.Equal(information.Version, version.GetType().GetProperty("Version").GetValue(version));
    }

    [Fact]
    public void DriverRefusesASensorWithoutALicence()
    {
        // The driver was created with null as its licence argument, so CreateSensor must refuse.
        Assert.Throws<UnauthorizedAccessException>(() => sensor.Driver.CreateSensor());
    }

    [Fact]
    public void ConnectionCapabilities()
    {
        Assert.Equal(new[] { ConnectionType.AndroidDriver }, sensor.ListSupportedConnectionTypes());
        Assert.Equal(new[] { ConnectionParameterType.ConnectionParameterAndroidServiceSettings },
            sensor.ListSupportedConnectionParameterTypes(ConnectionType.AndroidDriver));
        var otherTypes = sensor.ListSupportedConnectionParameterTypes((ConnectionType)99);
        // The list is built lazily: the call with an unknown type does not throw, and enumerating
        // it with ToList does.
        Assert.Throws<ArgumentException>(() => otherTypes.ToList());
        Assert.Throws<ArgumentException>(() => sensor.CreateConnectionParameter((ConnectionParameterType)99));
        Assert.Single(sensor.ListSupportedDisconnectModes());
        Assert.Throws<NotSupportedException>(() => sensor.CancelConnect());
    }

    [Fact]
    public void ConnectedSensorListsPositioningAndSatellites()
    {
        Assert.Throws<NotConnectedException>(() => sensor.GetInterface<SsiPositioningBase>());
        sensor.Connect(Settings(context));

        Assert.Equal(ConnectionState.Connected, sensor.ConnectionState);
        Assert.Equal(new[] { InterfaceType.Positioning, InterfaceType.Satellites }, sensor.ListSupportedInterfaceTypes());
        Assert.NotNull(sensor.GetInterface<SsiPositioningBase>());
        Assert.NotNull(sensor.GetInterface<SsiSatellitesBase>());
        // A second Connect throws but leaves the sensor Connected with its interfaces still
        // available.
        Assert.Throws<AlreadyConnectedException>(() => sensor.Connect(Settings(context)));
        Assert.Equal(ConnectionState.Connected, sensor.ConnectionState);
        Assert.NotNull(sensor.GetInterface<SsiSatellitesBase>());
    }

    [Fact]
    public void ConnectNeedsTheGpsProvider()
    {
        phone.GpsEnabled = false;
        // With the provider off, Connect throws and the state stays Disconnected.
        Assert.Throws<OperationNotSupportedException>(() => sensor.Connect(Settings(context)));
        Assert.Equal(ConnectionState.Disconnected, sensor.ConnectionState);
    }

    private class OtherParameter : IConnectionParameter
    {
    }

    [Fact]
    public void ConnectWithBadSettingsLeavesTheSensorDisconnected()
    {
        Assert.Throws<ArgumentNullException>(() => sensor.Connect(null));
        // Three bad settings: no parameter, a parameter of a foreign type, and an Android
        // parameter with a null Context. Each must throw ArgumentException and leave the sensor
        // Disconnected, and the final good Connect shows that no failed attempt blocks a later
        // one.
        foreach (var settings in new[] { new ConnectionSettings(), new ConnectionSettings(new OtherParameter()), Settings(null) })
        {
            Assert.Throws<ArgumentException>(() => sensor.Connect(settings));
            Assert.Equal(ConnectionState.Disconnected, sensor.ConnectionState);
        }

        sensor.Connect(Settings(context));
        Assert.Equal(ConnectionState.Connected, sensor.ConnectionState);
    }

    [Fact]
    public void DisconnectRemovesTheListeners()
    {
        Connect();
        positioning.StartPositioning(new PositioningSettings());
        satellites.StartSatelliteStreaming();
        // Both streams are still running at Disconnect; the events delivered afterwards reaching
        // no handler shows Disconnect removed the driver's listeners from the phone.
        sensor.Disconnect();

        phone.DeliverLocation(Fix(SatelliteArrays(2)));
        phone.ReportSatellites(new GpsSatellite(5, 30, 180, 40, true));
        Assert.Equal(ConnectionState.Disconnected, sensor.ConnectionState);
        Assert.Empty(positions);
        Assert.Empty(satelliteUpdates);
    }

    [Fact]
    public void FixWithEveryExtraGivesEachObservation()
    {
        Connect();
        positioning.StartPositioning(new PositioningSettings());
        var extras = new Bundle();
        extras.PutInt("satellites", 9);
        extras.PutInt("diffStatus", 4);
        extras.PutFloat("hdop", 0.75f);
        extras.PutFloat("pdop", 1.5f);
        extras.PutFloat("vdop", 1.25f);
        extras.PutFloat("diffAge", 2.5f);
        extras.PutFloat("hrms", 0.5f);
        extras.PutFloat("vrms", 0.25f);
        extras.PutFloat("undulation", 47.5f);
        Location fix = Fix(extras);
        // The Altitude setter also sets HasAltitude, which lets the expected height of 312.5
        // through.
        fix.Altitude = 312.5;
        phone.DeliverLocation(fix);

        ObservationContainer observations = Assert.Single(positions);
        var coordinates = observations.OfType<CoordinateObservation>().Single().Coordinates;
        Assert.Equal(Math.PI / 4, coordinates.Latitude, 12);
        Assert.Equal(-Math.PI / 2, coordinates.Longitude, 12);
        Assert.Equal(312.5, coordinates.Height);
        // Apart from coordinates, the order is fixed: diffStatus 4 gives Float; hdop 0.75, vdop
        // 1.25 and pdop 1.5 form one record in that order; diffAge 2.5 gives 2.5 s; hrms and vrms
        // give Precision(0.5, 0.25); undulation 47.5 comes with an empty geoid model name.
        Assert.Equal(new Observation[]
        {
            new SolutionTypeObservation(SolutionType.Float),
            new SatellitesObservation(9),
            new GpsTimeObservation(new DateTime(2020, 9, 13, 12, 26, 40, DateTimeKind.Utc), 0),
            new DilutionOfPrecisionObservation(0.75f, 1.25f, 1.5f),
            new CorrectionAgeObservation(TimeSpan.FromSeconds(2.5)),
            new PrecisionObservation(0.5f, 0.25f),
            new GeoidUndulationObservation(47.5f, string.Empty)
        }, observations.Where(o => !(o is CoordinateObservation)));
    }

    [Fact]
    public void FixWithoutExtrasGivesAnInvalidPosition()
    {
        Connect();
        positioning.StartPositioning(new PositioningSettings());
        // Null extras still give a position: SolutionType Invalid first, height 0 because no
        // altitude was set, zero satellites, and a GPS time.
        phone.DeliverLocation(Fix(null));

        ObservationContainer observations = Assert.Single(positions);
        Assert.Equal(new SolutionTypeObservation(SolutionType.Invalid), observations[0]);
        Assert.Equal(0, observations.OfType<CoordinateObservation>().Single().Coordinates.Height);
        Assert.Equal(new SatellitesObservation(0), observations.OfType<SatellitesObservation>().Single());
        Assert.Single(observations.OfType<GpsTimeObservation>());
    }

    /// <summary>
    /// diffStatus 2 maps to SingleFrequencyCodeSolution, 5 to Fixed and 1 to Invalid; together with
    /// 4 giving Float in the test above, these cover the mapped values.
    /// </summary>
    [Theory]
    [InlineData(2, SolutionType.SingleFrequencyCodeSolution)]
    [InlineData(5, SolutionType.Fixed)]
    [InlineData(1, SolutionType.Invalid)]
    public void DiffStatusGivesTheSolutionType(int diffStatus, SolutionType solutionType)
    {
        Connect();
        positioning.StartPositioning(new PositioningSettings());
        var extras = new Bundle();
        extras.PutInt("diffStatus", diffStatus);
        phone.DeliverLocation(Fix(extras));

        Assert.Equal(new SolutionTypeObservation(solutionType), Assert.Single(positions)[0]);
    }

    [Fact]
    public void DopAndPrecisionWithAValueMissingAreLeftOut()
    {
        Connect();
        positioning.StartPositioning(new PositioningSettings());
        var extras = new Bundle();
        extras.PutFloat("hdop", 0.75f);
        extras.PutFloat("pdop", 1.5f);
        extras.PutFloat("hrms", 0.5f);
        // hdop and pdop without vdop give no DOP observation, and hrms without vrms gives no
        // precision observation; a group with any value missing is dropped whole.
        phone.DeliverLocation(Fix(extras));

        ObservationContainer observations = Assert.Single(positions);
        Assert.Empty(observations.OfType<DilutionOfPrecisionObservation>());
        Assert.Empty(observations.OfType<PrecisionObservation>());
    }

    [Fact]
    public void PositionsAreForwardedOnlyWhilePositioningStreams()
    {
        Connect();
        Assert.Throws<ArgumentNullException>(() => positioning.StartPositioning(null));
        // PositioningParameterType has no members, so its default value 0 names no supported type.
        Assert.Throws<ArgumentException>(() => positioning.CreatePositioningParameter(default(PositioningParameterType)));
        // Satellite streaming keeps the location listener registered throughout.
        satellites.StartSatelliteStreaming();
        // Of the three deliveries only the middle one, made while positioning streams, is
        // recorded; the first and last still reach the listener that satellite streaming keeps
        // registered.
        phone.DeliverLocation(Fix(new Bundle()));
        positioning.StartPositioning(new PositioningSettings());
        phone.DeliverLocation(Fix(new Bundle()));
        positioning.StopPositioning();
        phone.DeliverLocation(Fix(new Bundle()));

        Assert.Single(positions);
    }

    [Fact]
    public void StatusReportGivesSatellitesPerConstellation()
    {
        Connect();
        satellites.StartSatelliteStreaming();
        // PRNs per range: 5 gives GPS 5 (G); 40 gives SBAS 127 (R is not used here, S is); 70
        // gives GLONASS 6 (R); 100 gives nothing; 195 gives QZSS 195 (Q); 205 gives BeiDou 5 (B).
        phone.ReportSatellites(
            new GpsSatellite(5, 30, 180, 40, true),
            new GpsSatellite(40, 10, 10, 10, false),
            new GpsSatellite(70, 10, 10, 10, false),
            new GpsSatellite(100, 10, 10, 10, false),
            new GpsSatellite(195, 10, 10, 10, false),
            new GpsSatellite(205, 10, 10, 10, false));

        var reported = Assert.Single(satelliteUpdates).Cast<Satellite>().ToList();
        Assert.Equal(new[] { (SatelliteType.Gps, 'G', 5), (SatelliteType.Sbas, 'S', 127), (SatelliteType.Glonass, 'R', 6),
            (SatelliteType.Qzss, 'Q', 195), (SatelliteType.Beidou, 'B', 5) },
            reported.Select(s => (s.SatelliteType, s.SatelliteTypeChar, s.Number)));
        Assert.Equal(Math.PI / 6, reported[0].Elevation, 12);
        // Degrees become radians: elevation 30° is π/6 and azimuth 180° is π, while SNR 40 is kept
        // as is.
        Assert.Equal(Math.PI, reported[0].Azimuth, 12);
        Assert.Equal(40, reported[0].SNR1);
        Assert.True(reported[0].Used);
        Assert.Contains(reported[0].SatelliteType, satellites.ListSupportedSatelliteTypes());
    }

    [Fact]
    public void FixSatelliteArraysGiveSatellitesOnlyWhileSatellitesStream()
    {
        Connect();
        positioning.StartPositioning(new PositioningSettings());
        // Positioning registers the location listener, but satellites are not streaming yet, so
        // this fix's arrays give no update.
        phone.DeliverLocation(Fix(SatelliteArrays(2)));
        satellites.StartSatelliteStreaming();
        phone.DeliverLocation(Fix(SatelliteArrays(2)));
        // Only the fix with satellitesView 2 while streaming yields an update; the fix with
        // satellitesView 3, larger than its two-item arrays, and the fix after the stop yield
        // none.
        phone.DeliverLocation(Fix(SatelliteArrays(3)));
        satellites.StopSatelliteStreaming();
        phone.DeliverLocation(Fix(SatelliteArrays(2)));

        var satellite = (Satellite)Assert.Single(Assert.Single(satelliteUpdates));
        Assert.Equal((SatelliteType.Gps, 12, 41.0, true), (satellite.SatelliteType, satellite.Number, satellite.SNR1, satellite.Used));
        // Elevation 90° becomes π/2 rad and azimuth 180° becomes π.
        Assert.Equal(Math.PI / 2, satellite.Elevation, 12);
        Assert.Equal(Math.PI, satellite.Azimuth, 12);
    }

    [Fact]
    public void SatelliteMaskEnableAndResetAreRefused()
    {
        Connect();
        // The mask is read-only and empty: creating, setting and enabling throw
        // NotImplementedException, while a tracking reset throws OperationNotSupportedException
        // instead.
        Assert.Empty(satellites.ListSupportedSatelliteMaskParameterTypes());
        Assert.Empty(satellites.GetSatelliteMask().Parameters);
        Assert.Throws<NotImplementedException>(() => satellites.CreateSatelliteMaskParameter(default(SatelliteMaskParameterType)));
        Assert.Throws<NotImplementedException>(() => satellites.SetSatelliteMask(satellites.GetSatelliteMask()));
        Assert.Throws<NotImplementedException>(() => satellites.SetSatelliteEnabled(new Satellite(), false));
        Assert.Throws<OperationNotSupportedException>(() => satellites.ResetSatelliteTracking());
    }
}
