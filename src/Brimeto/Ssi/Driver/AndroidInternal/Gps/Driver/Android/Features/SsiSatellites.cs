/*
 * Exposes the sensor's satellite updates through the shared satellites base class, reporting GPS
 * as the only satellite type and offering no mask parameters. The constructor subscribes to the
 * sensor's satellite-value event. StartSatelliteStreaming and StopSatelliteStreaming move the
 * inherited streaming state through StartPending to Streaming, and through StopPending to
 * ChannelReady, around the matching sensor calls. Incoming satellite containers are forwarded only
 * while that state is Streaming. Setting a mask, enabling single satellites and resetting tracking
 * throw, while reading the mask returns an empty one.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android.Features
{
    /// <summary>
    /// Represents a collection of all supported satellites.
    /// </summary>
    public class SsiSatellites : Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites.SsiSatellitesBase
    {
        #region "Member variable"

        private readonly Sensor _sensor;

        #endregion

        #region "Constructor"

        public SsiSatellites(Sensor sensor)
        {
            _sensor = sensor;
            // The handler is attached at construction, so updates can arrive before streaming
            // starts; the state check in NewSatelliteValues discards them.
            _sensor.Implementation.NewSatelliteValues += NewSatelliteValues;
        }

        #endregion

        /// <inheritdoc/>
        public override IEnumerable<Interfaces.Gnss.Satellites.SatelliteMaskParameterType> ListSupportedSatelliteMaskParameterTypes()
        {
            yield break;
        }

        /// <inheritdoc/>
        public override Interfaces.Gnss.Satellites.ISatelliteMaskParameter CreateSatelliteMaskParameter(Interfaces.Gnss.Satellites.SatelliteMaskParameterType satelliteMaskParameterType)
        {
            throw new System.NotImplementedException("Satellite mask not supported.");
        }

        /// <inheritdoc/>
        public override Interfaces.Gnss.Satellites.SatelliteMask GetSatelliteMask()
        {
            // A new mask with no parameters is built on each call, so readers get an empty mask
            // instead of the exception SetSatelliteMask throws.
            return new Interfaces.Gnss.Satellites.SatelliteMask(Enumerable.Empty<Interfaces.Gnss.Satellites.ISatelliteMaskParameter>());
        }

        /// <inheritdoc/>
        public override void SetSatelliteMask(Interfaces.Gnss.Satellites.SatelliteMask satelliteMask)
        {
            throw new System.NotImplementedException("Satellite mask not supported.");
        }

        /// <inheritdoc/>
        public override void StartSatelliteStreaming()
        {
            this.CurrentStreamingState = Brimeto.Ssi.Interfaces.StreamingState.StartPending;
            _sensor.Implementation.StartSatelliteStreaming();
            // Streaming is set only after the sensor call returns; if it throws, the state stays
            // StartPending and updates keep being ignored.
            this.CurrentStreamingState = Brimeto.Ssi.Interfaces.StreamingState.Streaming;
        }

        /// <inheritdoc/>
        public override void StopSatelliteStreaming()
        {
            this.CurrentStreamingState = Brimeto.Ssi.Interfaces.StreamingState.StopPending;
            _sensor.Implementation.StopSatelliteStreaming();
            this.CurrentStreamingState = Brimeto.Ssi.Interfaces.StreamingState.ChannelReady;
        }

        /// <inheritdoc/>
        public override void SetSatelliteEnabled(Brimeto.Ssi.Interfaces.Gnss.Satellites.ISatellite satellite, bool enabled)
        {
            throw new System.NotImplementedException("Enable/Disable of Satellites is not supported.");
        }

        /// <inheritdoc/>
		public override System.Collections.Generic.IEnumerable< Interfaces.Gnss.Satellites.SatelliteType> ListSupportedSatelliteTypes()
        {
            yield return Brimeto.Ssi.Interfaces.Gnss.Satellites.SatelliteType.Gps;
        }

        /// <inheritdoc/>
        public override void ResetSatelliteTracking()
        {
            // This throws OperationNotSupportedException, while the mask and enable methods throw
            // NotImplementedException, so a caller catching one type will not catch the other.
            throw new Brimeto.Ssi.Exceptions.OperationNotSupportedException("ResetSatelliteTracking is not supported");
        }

        private void NewSatelliteValues(object sender,Interfaces.Gnss.Satellites.SatelliteUpdateEventArgs e)
        {
            // Updates arriving during StartPending or StopPending are dropped as well.
            if (this.CurrentStreamingState == Brimeto.Ssi.Interfaces.StreamingState.Streaming)
            {
                OnSatellitesUpdate( e.SatelliteContainer);                
            }
        }
    }
}
