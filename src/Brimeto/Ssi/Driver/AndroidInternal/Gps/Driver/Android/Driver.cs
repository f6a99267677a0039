using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Brimeto.Ssi.DriverCommon;
using Brimeto.Ssi.DriverCommon.Connection;
using Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android;
using Brimeto.Ssi;
using Brimeto.Ssi.Connection;

namespace Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android
{
    /// <summary>
    /// The attribute names the same metadata type that CreateDriverInformation returns, so both
    /// describe the driver identically.
    /// </summary>
    [SensorDriver(typeof(DriverMetadata.DriverInformation))]
    public class Driver : DriverCommon.DriverBase
    {
        /// <summary>
        /// The constructor is private, so code outside this class cannot create a driver with new.
        /// </summary>
        private Driver(IApplicationLicense license)
        : base(license)
        {
        }
        
        protected override IDriverInformation CreateDriverInformation()
        {
            return new DriverMetadata.DriverInformation();
        }
        protected override ISensor CreateSensorInternal()
        {
            // Each sensor gets its own new SensorImplementation, so sensors share no receiver
            // state.
            return new Sensor(this, new SensorImplementation());
        }
    }

    public class Sensor : DriverCommon.SensorBase
    {
        private Context propagatedContext;
        private readonly Logger logger;
        private SensorImplementation implementation;

        /// <summary>
        /// Implementation of the ISensor interface.
        /// </summary>
        /// <param name="driver">Driver instance.</param>
        /// <param name="implementation">Sensor implementation.</param>
        public Sensor(Driver driver, SensorImplementation implementation)
        {
            Driver = driver;
            // Logger always returns null for this sensor.
            logger = null;
            this.implementation = implementation;
        }

        protected override Logger Logger
        {
            get { return logger; }
        }

        ~Sensor()
        {
            // The finalizer passes false, and Dispose does nothing in this class.
            Dispose(false);
        }

        /// <summary>
        ///     Gets the sensor driver.
        /// </summary>
        ///
        /// <value>
        ///     The sensor driver.
        /// </value>
        public new Driver Driver
        {
            // The as cast yields null if the base driver is not this Driver type.
            get { return base.Driver as Driver; }
            private set { base.Driver = value; }
        }

        internal SensorImplementation Implementation
        {
            get { return implementation; }
            set { implementation = value; }
        }

        protected override void OnConnected()
        {
            base.OnConnected();
            // The interfaces are built once per connection and stored as an array, so GetInterface
            // returns the same instances until disconnect.
            ssiInterfaces = CreateInterfaces().ToArray();
        }

        protected override void OnDisconnecting()
        {
            base.OnDisconnecting();
            // Clearing the interfaces here makes ListSupportedInterfaceTypes return an empty list
            // once disconnecting starts.
            ssiInterfaces = new ISsiInterface[0];
        }

        protected IEnumerable<ISsiInterface> CreateInterfaces()
        {
            // Order matters: GetInterface takes the first match, so positioning wins if both types
            // implement the requested interface.
            yield return new AndroidPositioning(this);
            yield return new Features.SsiSatellites(this);
        }

        /// <summary>
        /// Gets a SSI interface.
        /// <para>This method is used to access additional
        ///       sensor functions defined by SSI interfaces such as IGnssEngineScannerConfig of the OpenGNSS interfaces.</para>
        /// <para>The sensor needs to be connected to access the interfaces.</para>
        /// </summary>
        /// <typeparam name="T">Interface type implementing the SSI interface.</typeparam>
        /// <returns><see cref="Brimeto.Ssi.ISsiInterface">SSI interface</see> instance.</returns>
        /// <exception cref="NotConnectedException">Exception is thrown when calling method when sensor is not connected.</exception>
        public override T GetInterface<T>()
        {
            if (!IsSensorConnected)
            {
                throw new NotConnectedException();
            }
            // Returns null when no connected interface implements T.
            return ssiInterfaces.OfType<T>().FirstOrDefault();
        }

        private ISsiInterface[] ssiInterfaces = new ISsiInterface[0];

        /// <summary>
        ///     Returns the interface types supported by the sensor.
        /// </summary>
        /// <returns>a list of interface types.</returns>
        public override IEnumerable<InterfaceType> ListSupportedInterfaceTypes()
        {
            // Empty while not connected, because the array is only filled in OnConnected.
            return ssiInterfaces.Select(interf => interf.InterfaceType);
        }

        /// <summary>
        ///     Property returns true if sensor is connected.
        /// </summary>
        public bool IsSensorConnected
        {
            get { return ConnectionState == ConnectionState.Connected; }
        }

        /// <summary>
        /// Returns an instance of IConnectionParameter for a certain connection sensor type.
        /// </summary>
        /// <param name="connectionParameterType">Connection parameter type.</param>
        /// <returns>IConnectionParameter instance.</returns>
        /// <exception cref="ArgumentException">Exception is thrown when the connection parameter type is not supported.</exception>
        public override IConnectionParameter CreateConnectionParameter(ConnectionParameterType connectionParameterType)
        {
            if (connectionParameterType == ConnectionParameterType.ConnectionParameterAndroidServiceSettings)
            {
                return new ConnectionParameterAndroidServiceSettings();
            }

            throw new ArgumentException("Unsupported connection parameter type.", "connectionParameterType");
        }

        /// <summary>
        /// Lists the supported connection types.
        /// </summary>
        /// <returns>List of supported connection types</returns>
        public override IEnumerable<ConnectionType> ListSupportedConnectionTypes()
        {
            return new[]
            {
                ConnectionType.AndroidDriver,
            };
        }

        /// <summary>
        ///     List supported disconnect modes.
        /// </summary>
        ///
        /// <returns>
        ///     A list of supported disconnect modes.
        /// </returns>
        public override IEnumerable<DisconnectMode> ListSupportedDisconnectModes()
        {
            // One element holding the enum's default value; Disconnect(DisconnectMode) ignores the
            // mode anyway.
            return new DisconnectMode[1];
        }

        /// <summary>
        ///     List supported connection parameter types.
        /// </summary>
        ///
        /// <param name="connectionType">The connection type.</param>
        ///
        /// <exception cref="ArgumentException">
        ///     Exception is thrown when one or more arguments have unsupported or illegal values.
        /// </exception>
        ///
        /// <returns>
        ///     A list of supported connection parameter types.
        /// </returns>
        public override IEnumerable<ConnectionParameterType> ListSupportedConnectionParameterTypes(ConnectionType connectionType)
        {
            // This is an iterator, so the ArgumentException is raised only when the result is
            // enumerated, not at the call.
            switch (connectionType)
            {
                case ConnectionType.AndroidDriver:
                    yield return ConnectionParameterType.ConnectionParameterAndroidServiceSettings;
                    break;
                default:
                    throw new ArgumentException("Unsupported connection type.", "connectionType");
            }
        }

        /// <summary>
        ///     Connect sensor with given set of connection settings.
        /// </summary>
        ///
        /// <param name="connectionSettings">The connection settings.</param>
        ///
        /// <exception cref="ArgumentNullException">
        ///     Exception is thrown when one or more required arguments are
        ///     null.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///     Exception is thrown when one or more arguments have unsupported or illegal values.
        /// </exception>
        /// <exception cref="AlreadyConnectedException">Exception is thrown when sensor is already connected.</exception>
        /// <exception cref="ConnectionException">
        ///     Exception is thrown when connect operation fails with native SDK method call.
        ///     See <see cref="Brimeto.Ssi.Connection.ConnectionException.ErrorCode" /> for detailed error code.
        /// </exception>
        public override void Connect(ConnectionSettings connectionSettings)
        {
            if (connectionSettings == null)
            {
                throw new ArgumentNullException("Connection settings.");
            }
            
            if (ConnectionState == ConnectionState.Connected)
            {
                throw new AlreadyConnectedException("Already connected.");
            }
            // A call made while Connecting or Disconnecting returns without doing anything.
            if (ConnectionState != ConnectionState.Disconnected)
            {
                return;
            }
            // The interfaces are cleared only once the sensor is disconnected, so a refused call
            // leaves a connected sensor's interfaces in place.
            ssiInterfaces = new ISsiInterface[0];
            if (!connectionSettings.ConnectionParameters.Any())
            {
                throw new ArgumentException("Missing connection parameters.", "connectionSettings");
            }
            // Only the first Android service settings parameter is used; any others of that type
            // are ignored.
            var parameters = connectionSettings.ConnectionParameters.OfType<IConnectionParameterAndroidServiceSettings>().ToArray();
            if (!parameters.Any())
            {
                throw new ArgumentException("Unsupported connection parameters.", "connectionSettings");
            }
            propagatedContext = (Context)parameters[0].Context;
            if (propagatedContext == null)
            {
                throw new ArgumentException("Application context missing", "connectionSettings");
            }
            ConnectionState = ConnectionState.Connecting;


            try
            {
                // On any failure the state goes back to Disconnected and the original exception is
                // rethrown with its stack intact.
                Implementation.Connect(propagatedContext);
            }
            catch
            {
                ConnectionState = ConnectionState.Disconnected;
                throw;
            }

            // Settings are stored only after the receiver connected successfully, and the state
            // becomes Connected last.
            ConnectionSettings = connectionSettings;
            ConnectionState = ConnectionState.Connected;
        }

        public override void CancelConnect()
        {
            throw new NotSupportedException("Cancellation is not supported!");
        }

        public override void Disconnect(DisconnectMode disconnectMode)
        {
            // The mode is ignored; every mode disconnects the same way.
            Disconnect();
        }

        public override void Disconnect()
        {
            // The current state is not checked, so this also runs when the sensor is already
            // disconnected.
            ConnectionState = ConnectionState.Disconnecting;
            try
            {
                Implementation.Disconnect();
                ConnectionState = ConnectionState.Disconnected;
            }
            catch (InvalidOperationException)
            {
                ConnectionState = ConnectionState.Connected;
            }
        }
        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources
        /// </summary>
        ///
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release
        ///                         only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
        }
    }
}
