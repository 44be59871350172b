using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.Exceptions;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Evvovik.DataProcessing.Tools.CalibrationFileHandler
{
    /// <summary>
    /// Sensor calibration inputs that components read from the shared metadata.
    /// </summary>
    public static class BasicDPComponentExt
    {
        /// <summary>Metadata key of the AJAT sensor parameters (an object, or its XML).</summary>
        public const string SensorParamsKey = "FFPAjatWrapperSensorParams";

        /// <summary>
        /// The AJAT sensor parameters from the metadata; when they are absent null, or a
        /// DataProcessingException with throwIfMissing.
        /// </summary>
        public static FFPAjatWrapperSensorParams GetFFPAjatWrapperSensorParams(this BasicDPComponent component, bool throwIfMissing)
        {
            var sensorParams = component.GlobalMetaData.GetMetaData<FFPAjatWrapperSensorParams>(SensorParamsKey);
            if (sensorParams == null && throwIfMissing)
                throw new DataProcessingException("Metadata " + SensorParamsKey + " not set");
            return sensorParams;
        }
    }
}
