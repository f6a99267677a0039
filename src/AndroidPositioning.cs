/*
 * Adapts an Android sensor's positioning feed to the shared positioning base class, using the
 * inherited streaming state as a gate. The constructor subscribes to the sensor's connection and
 * observation events. A connection moves the state to ChannelReady, StartPositioning wraps the
 * sensor call in StartPending then Streaming, and StopPositioning wraps it in StopPending then
 * ChannelReady. Observations are forwarded only while the state is Streaming.
 */
using System;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;

class AndroidPositioning : Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning.SsiPositioningBase
{
    private readonly Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android.Sensor sensor;
    public AndroidPositioning(Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android.Sensor sensor) : base(sensor)
    {
        this.sensor = sensor;
        this.sensor.ConnectionStateChanged += SensorBase_ConnectionStateChanged;
        this.sensor.Implementation.NewPositioningObservations += Implementation_NewPositioningObservations;
    }

    private void SensorBase_ConnectionStateChanged(object sender, Brimeto.Ssi.Connection.ConnectionStateChangedEventArgs e)
    {
        // Only Connected changes the state; other connection states leave it untouched.
        if (e.ConnectionState == Brimeto.Ssi.Connection.ConnectionState.Connected)
        {
            base.CurrentStreamingState = Brimeto.Ssi.Interfaces.StreamingState.ChannelReady;
        }
    }

    private void Implementation_NewPositioningObservations(object sender, PositioningObservationEventArgs e)
    {
        // Observations raised while the state is StartPending, StopPending or ChannelReady are
        // dropped rather than queued.
        if (base.CurrentStreamingState == Brimeto.Ssi.Interfaces.StreamingState.Streaming)
        {
            OnNewPositioningObservations(sender, e);
        }
    }

    /// <inheritdoc/>
    public override System.Collections.Generic.IEnumerable<PositioningParameterType> ListSupportedPositioningParameterTypes()
    {
        yield break;
    }

    /// <inheritdoc/>
    public override IPositioningParameter CreatePositioningParameter(PositioningParameterType positioningParameterType)
    {
        if (!IsSupported(positioningParameterType))
        {
            throw new System.ArgumentException("Given positioning parameter type is not supported.", "positioning parameter type");
        }

        return null;
    }

    /// <inheritdoc/>
    public override void StartPositioning(PositioningSettings settings)
    {
        if (settings == null)
        {
            throw new ArgumentNullException("Settings");
        }

        this.CurrentStreamingState = Brimeto.Ssi.Interfaces.StreamingState.StartPending;
        this.sensor.Implementation.StartPositioning();
        // Streaming is set only after the sensor call returns; if that call throws, the state
        // stays StartPending and observations keep being dropped.
        this.CurrentStreamingState = Brimeto.Ssi.Interfaces.StreamingState.Streaming;
    }

    /// <inheritdoc/>
    public override void StopPositioning()
    {
        this.CurrentStreamingState = Brimeto.Ssi.Interfaces.StreamingState.StopPending;
        sensor.Implementation.StopPositioning();
        // The state always ends at ChannelReady, whatever it was before the stop.
        this.CurrentStreamingState = Brimeto.Ssi.Interfaces.StreamingState.ChannelReady;
    }
}
