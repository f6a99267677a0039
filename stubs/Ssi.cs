// Stand-in for the SDK that loads the driver (Brimeto.Ssi.*): not the real SDK, only the members
// the driver, the example and the tests call, written from those callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.Interfaces;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.Interfaces.Gnss.Satellites;

namespace Brimeto.Ssi
{
    public interface IDriverInformation
    {
        Guid UniqueId { get; }
        string DisplayName { get; }
        string Version { get; }
        string Copyright { get; }
        string LicenseName { get; }
    }

    /// <summary>The licence of the application that loads the driver; the application hands it in.</summary>
    public interface IApplicationLicense
    {
        bool Covers(string licenseName);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SensorDriverAttribute : Attribute
    {
        public SensorDriverAttribute(Type driverInformationType)
        {
            DriverInformationType = driverInformationType;
        }

        public Type DriverInformationType { get; }
    }

    public interface ISensor
    {
    }

    public enum InterfaceType
    {
        Positioning,
        Satellites
    }

    public interface ISsiInterface
    {
        InterfaceType InterfaceType { get; }
    }
}

namespace Brimeto.Ssi.Connection
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }

        public ConnectionState ConnectionState { get; }
    }

    public enum ConnectionType
    {
        AndroidDriver
    }

    public enum ConnectionParameterType
    {
        ConnectionParameterAndroidServiceSettings
    }

    public enum DisconnectMode
    {
    }

    public interface IConnectionParameter
    {
    }

    public interface IConnectionParameterAndroidServiceSettings : IConnectionParameter
    {
        /// <summary>The Android Context, typed as object so that the SDK does not depend on Android.</summary>
        object Context { get; set; }
    }

    public class ConnectionSettings
    {
        public ConnectionSettings(params IConnectionParameter[] connectionParameters)
        {
            ConnectionParameters = connectionParameters;
        }

        public IEnumerable<IConnectionParameter> ConnectionParameters { get; }
    }

    public class NotConnectedException : Exception
    {
    }

    public class AlreadyConnectedException : Exception
    {
        public AlreadyConnectedException(string message) : base(message)
        {
        }
    }
}

namespace Brimeto.Ssi.Exceptions
{
    public class OperationNotSupportedException : Exception
    {
        public OperationNotSupportedException(string message) : base(message)
        {
        }
    }

    public class OperationTimeoutException : Exception
    {
        public OperationTimeoutException(string message) : base(message)
        {
        }
    }
}

namespace Brimeto.Ssi.Interfaces
{
    public enum StreamingState
    {
        ChannelReady,
        StartPending,
        Streaming,
        StopPending
    }
}

namespace Brimeto.Ssi.Interfaces.Gnss
{
    /// <summary>Longitude and latitude in radians, height in metres.</summary>
    public record Coordinates(double Longitude, double Latitude, double Height);
}

namespace Brimeto.Ssi.Interfaces.Gnss.Positioning
{
    public abstract record Observation;

    public class ObservationContainer : Collection<Observation>
    {
    }

    public enum SolutionType
    {
        Invalid,
        SingleFrequencyCodeSolution,
        Float,
        Fixed
    }

    public record SolutionTypeObservation(SolutionType SolutionType) : Observation;

    public record CoordinateObservation(Gnss.Coordinates Coordinates) : Observation;

    public record SatellitesObservation(int NumberOfSatellites) : Observation;

    public record GpsTimeObservation(DateTime GpsTime, int LeapSeconds) : Observation;

    public record DilutionOfPrecisionObservation(float Hdop, float Vdop, float Pdop) : Observation;

    public record CorrectionAgeObservation(TimeSpan CorrectionAge) : Observation;

    public record PrecisionObservation(float Horizontal, float Vertical) : Observation;

    public record GeoidUndulationObservation(float Undulation, string GeoidModel) : Observation;

    public class PositioningObservationEventArgs : EventArgs
    {
        public PositioningObservationEventArgs(ObservationContainer observations)
        {
            Observations = observations;
        }

        public ObservationContainer Observations { get; }
    }

    public class PositioningSettings
    {
    }

    public enum PositioningParameterType
    {
    }

    public interface IPositioningParameter
    {
    }
}

namespace Brimeto.Ssi.Interfaces.Gnss.Satellites
{
    public enum SatelliteType
    {
        Gps,
        Sbas,
        Glonass,
        Qzss,
        Beidou
    }

    public interface ISatellite
    {
    }

    public class SatelliteContainer : Collection<ISatellite>
    {
    }

    public class SatelliteUpdateEventArgs : EventArgs
    {
        public SatelliteUpdateEventArgs(SatelliteContainer satelliteContainer)
        {
            SatelliteContainer = satelliteContainer;
        }

        public SatelliteContainer SatelliteContainer { get; }
    }

    public enum SatelliteMaskParameterType
    {
    }

    public interface ISatelliteMaskParameter
    {
    }

    public class SatelliteMask
    {
        public SatelliteMask(IEnumerable<ISatelliteMaskParameter> parameters)
        {
            Parameters = parameters;
        }

        public IEnumerable<ISatelliteMaskParameter> Parameters { get; }
    }
}

namespace Brimeto.Ssi.DriverCommon
{
    public class Logger
    {
    }

    /// <summary>
    /// Keeps the application's licence; <see cref="CreateSensor"/> refuses unless it covers the
    /// driver's licence name.
    /// </summary>
    public abstract class DriverBase
    {
        private readonly IApplicationLicense license;

        protected DriverBase(IApplicationLicense license)
        {
            this.license = license;
        }

        protected abstract IDriverInformation CreateDriverInformation();

        protected abstract ISensor CreateSensorInternal();

        public ISensor CreateSensor()
        {
            string licenseName = CreateDriverInformation().LicenseName;
            if (license == null || !license.Covers(licenseName))
            {
                throw new UnauthorizedAccessException("The application has no license for " + licenseName + ".");
            }

            return CreateSensorInternal();
        }
    }

    public abstract class SensorBase : ISensor
    {
        private ConnectionState connectionState;

        public DriverBase Driver { get; protected set; }

        protected abstract Logger Logger { get; }

        public ConnectionSettings ConnectionSettings { get; protected set; }

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Setting the state runs OnConnected or OnDisconnecting for those states, then raises
        /// ConnectionStateChanged.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get { return connectionState; }
            protected set
            {
                connectionState = value;
                if (value == ConnectionState.Connected)
                {
                    OnConnected();
                }
                else if (value == ConnectionState.Disconnecting)
                {
                    OnDisconnecting();
                }

                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(value));
            }
        }

        protected virtual void OnConnected()
        {
        }

        protected virtual void OnDisconnecting()
        {
        }

        public abstract T GetInterface<T>() where T : ISsiInterface;

        public abstract IEnumerable<InterfaceType> ListSupportedInterfaceTypes();

        public abstract IConnectionParameter CreateConnectionParameter(ConnectionParameterType connectionParameterType);

        public abstract IEnumerable<ConnectionType> ListSupportedConnectionTypes();

        public abstract IEnumerable<DisconnectMode> ListSupportedDisconnectModes();

        public abstract IEnumerable<ConnectionParameterType> ListSupportedConnectionParameterTypes(ConnectionType connectionType);

        public abstract void Connect(ConnectionSettings connectionSettings);

        public abstract void CancelConnect();

        public abstract void Disconnect(DisconnectMode disconnectMode);

        public abstract void Disconnect();

        protected abstract void Dispose(bool disposing);
    }
}

namespace Brimeto.Ssi.DriverCommon.Connection
{
    public class ConnectionParameterAndroidServiceSettings : IConnectionParameterAndroidServiceSettings
    {
        public object Context { get; set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning
{
    public abstract class SsiPositioningBase : ISsiInterface
    {
        protected SsiPositioningBase(ISensor sensor)
        {
        }

        public InterfaceType InterfaceType => InterfaceType.Positioning;

        public StreamingState CurrentStreamingState { get; protected set; }

        public event EventHandler<PositioningObservationEventArgs> NewPositioningObservations;

        protected void OnNewPositioningObservations(object sender, PositioningObservationEventArgs e)
        {
            NewPositioningObservations?.Invoke(sender, e);
        }

        protected bool IsSupported(PositioningParameterType positioningParameterType)
        {
            return ListSupportedPositioningParameterTypes().Contains(positioningParameterType);
        }

        public abstract IEnumerable<PositioningParameterType> ListSupportedPositioningParameterTypes();

        public abstract IPositioningParameter CreatePositioningParameter(PositioningParameterType positioningParameterType);

        public abstract void StartPositioning(PositioningSettings settings);

        public abstract void StopPositioning();
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites
{
    public abstract class SsiSatellitesBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.Satellites;

        public StreamingState CurrentStreamingState { get; protected set; }

        public event EventHandler<SatelliteUpdateEventArgs> SatellitesUpdate;

        protected void OnSatellitesUpdate(SatelliteContainer satelliteContainer)
        {
            SatellitesUpdate?.Invoke(this, new SatelliteUpdateEventArgs(satelliteContainer));
        }

        public abstract IEnumerable<SatelliteMaskParameterType> ListSupportedSatelliteMaskParameterTypes();

        public abstract ISatelliteMaskParameter CreateSatelliteMaskParameter(SatelliteMaskParameterType satelliteMaskParameterType);

        public abstract SatelliteMask GetSatelliteMask();

        public abstract void SetSatelliteMask(SatelliteMask satelliteMask);

        public abstract void StartSatelliteStreaming();

        public abstract void StopSatelliteStreaming();

        public abstract void SetSatelliteEnabled(ISatellite satellite, bool enabled);

        public abstract IEnumerable<SatelliteType> ListSupportedSatelliteTypes();

        public abstract void ResetSatelliteTracking();
    }

    public record Satellite : ISatellite
    {
        public double Azimuth { get; set; }
        public double Elevation { get; set; }
        public bool Enabled { get; set; }
        public int Number { get; set; }
        public SatelliteType SatelliteType { get; set; }
        public char SatelliteTypeChar { get; set; }
        public double SNR1 { get; set; }
        public bool Used { get; set; }
    }
}
