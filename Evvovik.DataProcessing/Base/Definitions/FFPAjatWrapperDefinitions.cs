namespace Evvovik.DataProcessing.Base.Definitions
{
    /// <summary>
    /// The enums of the AJAT sensor wrapper (FFPAjatWrapper) and its parameter classes. Those that
    /// the wrapper casts to the sensor library's own enums keep their values member for member.
    /// </summary>
    public static class FFPAjatWrapperDefinitions
    {
        /// <summary>Which events the sensor library logs.</summary>
        public enum TCCS_LogEventTypeWrapper
        {
            LOG_NONE = 0,
            LOG_ERROR = 1,
            LOG_WARNING = 2,
            LOG_INFO = 3,
            LOG_DEBUG = 4
        }

        /// <summary>What the sensor library does with a frame when network packets are lost.</summary>
        public enum AjatLostPacketActionWrapper
        {
            LostPacketKeepLastFrame = 0,
            LostPacketDropFrame = 1
        }

        /// <summary>Type of the sensor.</summary>
        public enum AjatSensorTypeWrapper
        {
            Unknown = 0
        }

        /// <summary>Status of a hybrid (and of the sensor as a whole).</summary>
        public enum AjatHybridStatusWrapper
        {
            Ok = 0,
            Defect = 1
        }

        /// <summary>State of the frame reorder buffer.</summary>
        public enum AjatReorderBufferStateWrapper
        {
            Empty = 0
        }

        /// <summary>Calibration method.</summary>
        public enum AjatCalibrationMethodWrapper
        {
            Standard = 0
        }

        /// <summary>How calibration results are limited.</summary>
        public enum AjatSignalLimiterWrapper
        {
            None = 0
        }

        /// <summary>
        /// Kind of a masked line: a row line of known height (a gap between hybrids), a column line
        /// of known width, or a line of known height and width.
        /// </summary>
        public enum AjatMaskedLineTypeWrapper
        {
            DefectPixelLineKnowHeight = 0,
            DefectPixelLineKnowWidth = 1,
            DefectPixelLineKnowHeightAndWidth = 2
        }

        /// <summary>Switches the consistency criterion on or off.</summary>
        public enum AjatCheckConsistencyWrapper
        {
            Off = 0,
            On = 1
        }

        /// <summary>Downscaling method of the reconstruction (linear is the default).</summary>
        public enum AjatDownscalingMethodWrapper
        {
            Linear = 0
        }

        /// <summary>Type of a frame position.</summary>
        public enum AjatFramePositionTypeWrapper
        {
            Absolute = 0
        }
    }
}
