using System;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Locations;
using Brimeto.Ssi;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
using Xunit;

public class DriverTests
{
    private readonly Context context = new Context();
    private readonly LocationManager phone;
    private readonly Sensor sensor;

    public DriverTests()
    {
        phone = (LocationManager)context.GetSystemService(Context.LocationService);
        phone.GpsEnabled = true;
        // The SDK creates the driver through its private constructor; no licence exists here, so
        // the sensor is made as Driver.CreateSensorInternal makes it.
        var driver = (Driver)Activator.CreateInstance(typeof(Driver),
            BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null }, null);
        sensor = new Sensor(driver, new SensorImplementation());
    }

    private ConnectionSettings Settings(object androidContext)
    {
        var parameter = (IConnectionParameterAndroidServiceSettings)sensor.CreateConnectionParameter(
            ConnectionParameterType.ConnectionParameterAndroidServiceSettings);
        parameter.Context = androidContext;
        return new ConnectionSettings(parameter);
    }

    [Fact]
    public void ConnectedSensorListsPositioningAndSatellites()
    {
        sensor.Connect(Settings(context));

        Assert.Equal(ConnectionState.Connected, sensor.ConnectionState);
        Assert.Equal(new[] { InterfaceType.Positioning, InterfaceType.Satellites }, sensor.ListSupportedInterfaceTypes());
        Assert.NotNull(sensor.GetInterface<SsiPositioningBase>());
        Assert.NotNull(sensor.GetInterface<SsiSatellitesBase>());
    }
}
