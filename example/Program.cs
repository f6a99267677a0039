// The start: plays the SDK's part (it loads the driver) and the phone's (it hands the device events
// of the file named on the command line to the Android stand-in). Line formats: example/fixes.txt.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Locations;
using Android.OS;
using Brimeto.Ssi;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android;
using Brimeto.Ssi.DriverCommon;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;

static class Program
{
    static void Main(string[] args)
    {
        // Invariant culture makes every Parse call below read '.' as the decimal point on any
        // machine, which the '.' test in ReadFix depends on; it also fixes how printed numbers
        // look.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // The SDK finds the driver by its attribute and reads the information type it names.
        Assembly assembly = typeof(Sensor).Assembly;
        // Single throws unless exactly one type in the driver's assembly carries
        // SensorDriverAttribute.
        Type driverType = assembly.GetTypes().Single(type => type.GetCustomAttribute<SensorDriverAttribute>() != null);
        Type informationType = driverType.GetCustomAttribute<SensorDriverAttribute>().DriverInformationType;
        // The true argument lets Activator use a non-public parameterless constructor of the
        // information type.
        var information = (IDriverInformation)Activator.CreateInstance(informationType, true);
        Console.WriteLine($"Driver {information.UniqueId}: {information.DisplayName} {information.Version}");
        Console.WriteLine($"{information.Copyright}; license name {information.LicenseName}");
        // The VersionAttribute type is matched by name and its Version property is read by
        // reflection; Single throws if the assembly has none or several.
        Attribute version = assembly.GetCustomAttributes().Single(attribute => attribute.GetType().Name == "VersionAttribute");
        Console.WriteLine("Assembly version: " + version.GetType().GetProperty("Version").GetValue(version));

        // The application holds no licence here, so the SDK's CreateSensor refuses.
        var driver = (DriverBase)Activator.CreateInstance(driverType,
            BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null }, null);
        try
        {
            // The driver was made with null as its one constructor argument, so no licence reaches
            // DriverBase and this call is expected to throw; only UnauthorizedAccessException is
            // caught, and any other exception ends the run.
            driver.CreateSensor();
        }
        catch (UnauthorizedAccessException e)
        {
            Console.WriteLine("CreateSensor refused: " + e.Message);
        }

        // Behind the licence check: the sensor as Driver.CreateSensorInternal makes it.
        var sensor = new Sensor((Driver)driver, new SensorImplementation());
        Console.WriteLine("Connection types: " + string.Join(", ", sensor.ListSupportedConnectionTypes()));
        Console.WriteLine("Connection parameter types: " +
            string.Join(", ", sensor.ListSupportedConnectionParameterTypes(ConnectionType.AndroidDriver)));
        Console.WriteLine("Disconnect modes: " + string.Join(", ", sensor.ListSupportedDisconnectModes()));

        var context = new Context();
        // The Context hands out its single LocationManager, so this is the same object the driver
        // reaches through the connection parameter, and events from the file go straight to the
        // driver's listeners.
        var phone = (LocationManager)context.GetSystemService(Context.LocationService);
        // As the tests show, Connect throws OperationNotSupportedException while the GPS provider
        // is off.
        phone.GpsEnabled = true;
        var parameter = (IConnectionParameterAndroidServiceSettings)sensor.CreateConnectionParameter(
            ConnectionParameterType.ConnectionParameterAndroidServiceSettings);
        parameter.Context = context;
        sensor.Connect(new ConnectionSettings(parameter));
        Console.WriteLine("Interfaces: " + string.Join(", ", sensor.ListSupportedInterfaceTypes()));

        // GetInterface throws NotConnectedException before Connect, so these calls must follow it.
        var positioning = sensor.GetInterface<SsiPositioningBase>();
        var satellites = sensor.GetInterface<SsiSatellitesBase>();
        positioning.NewPositioningObservations += (sender, e) =>
            Console.WriteLine("  " + string.Join("\n  ", e.Observations));
        satellites.SatellitesUpdate += (sender, e) =>
            Console.WriteLine($"  {e.SatelliteContainer.Count} satellites\n    " + string.Join("\n    ", e.SatelliteContainer));
        // Handlers are attached before streaming starts so the first event is printed; fixes are
        // forwarded only while positioning streams, and satellite reports only while satellite
        // streaming runs.
        positioning.StartPositioning(new PositioningSettings());
        satellites.StartSatelliteStreaming();

        // args[0] must name a readable file; with no argument this throws
        // IndexOutOfRangeException.
        foreach (string line in File.ReadLines(args[0]))
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                continue;
            }

            Console.WriteLine("> " + line);
            // Any first word other than fix is read as a satellite report, whatever that word is.
            if (words[0] == "fix")
            {
                phone.DeliverLocation(ReadFix(words));
            }
            else
            {
                // Each later word is PRN,elevation,azimuth,snr,used; for example 5,30,180,40,true
                // gives GpsSatellite(5, 30, 180, 40, true). A line with only its keyword reports
                // no satellites.
                phone.ReportSatellites(words.Skip(1).Select(word => word.Split(',')).Select(values => new GpsSatellite(
                    int.Parse(values[0]), float.Parse(values[1]), float.Parse(values[2]), float.Parse(values[3]), bool.Parse(values[4]))).ToArray());
            }
        }

        positioning.StopPositioning();
        satellites.StopSatelliteStreaming();
        sensor.Disconnect();
        Console.WriteLine("Connection state: " + sensor.ConnectionState);
    }

    /// <summary>fix TIME LATITUDE LONGITUDE [ALTITUDE] [KEY=VALUE ...]</summary>
    private static Location ReadFix(string[] words)
    {
        // TIME, LATITUDE and LONGITUDE are required; a line with fewer words throws
        // IndexOutOfRangeException.
        var fix = new Location { Time = long.Parse(words[1]), Latitude = double.Parse(words[2]), Longitude = double.Parse(words[3]) };
        // Each word after the fourth either has no '=' and sets the altitude, or is a KEY=VALUE
        // extra; with several '=' only the text between the first two is used.
        foreach (string[] pair in words.Skip(4).Select(word => word.Split('=')))
        {
            if (pair.Length == 1)
            {
                fix.Altitude = double.Parse(pair[0]);
                continue;
            }

            // The Bundle is created only by the first extra, so a fix without extras keeps Extras
            // null, which the tests expect to be reported as an invalid position.
            fix.Extras = fix.Extras ?? new Bundle();
            string[] items = pair[1].Split(',');
            // A VALUE with commas is an array: bool[] when its first item parses as a bool
            // (satellitesUse=true,false), otherwise int[] (satellitesId=12,300). A single item
            // never makes an array.
            if (items.Length > 1 && bool.TryParse(items[0], out _))
            {
                fix.Extras.PutBooleanArray(pair[0], items.Select(bool.Parse).ToArray());
            }
            else if (items.Length > 1)
            {
                fix.Extras.PutIntArray(pair[0], items.Select(int.Parse).ToArray());
            }
            else if (pair[1].Contains('.'))
            {
                // A single VALUE containing '.' is stored as float (hdop=0.75), otherwise as int
                // (satellites=9); Bundle's GetFloat reads a stored int as its default, so float
                // keys need a '.', as in diffAge=2.0.
                fix.Extras.PutFloat(pair[0], float.Parse(pair[1]));
            }
            else
            {
                fix.Extras.PutInt(pair[0], int.Parse(pair[1]));
            }
        }

        return fix;
    }
}
