namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// Sensor technology of the device that made a recording.
    /// </summary>
    public enum P2K_SENSOR_TYPE
    {
        P2K_SENSOR_TYPE_UNKNOWN = 0,
        /// <summary>Slot sensor, DCS technology.</summary>
        P2K_SENSOR_TYPE_SLOT_DCS = 1,
        /// <summary>Slot sensor, flat panel technology.</summary>
        P2K_SENSOR_TYPE_SLOT_FP = 2,
        /// <summary>CEPH sensor.</summary>
        P2K_SENSOR_TYPE_CEPH = 3
    }

    /// <summary>
    /// File types of a data container's file lists (the FileType attribute of FileList_NetApi.xml
    /// and FileList_Dev.xml holds these numbers).
    /// </summary>
    public enum P2K_EO_FILE_TYPE
    {
        P2K_EO_FT_UNKNOWN = 0,
        /// <summary>Recording begin (RecordingBeginV2 XML).</summary>
        P2K_EO_FT_EO_X_RAY = 1,
        /// <summary>Image data file of one frame.</summary>
        P2K_EO_FT_X_RAY_DATA = 2,
        /// <summary>Recording end (RecordingEnd XML).</summary>
        P2K_EO_FT_IMAGE_END = 3,
        /// <summary>Track data of the device movement.</summary>
        P2K_EO_FT_TRACK_DATA = 4,
        /// <summary>Device calibration file.</summary>
        P2K_EO_FT_CALIB_FILE = 5
    }

    /// <summary>
    /// How a take (exposure) ended.
    /// </summary>
    public enum P2K_TAKE_TERMINATION_STATE
    {
        P2K_TAKE_STATE_UNKNOWN = 0,
        /// <summary>The take ran to its normal end.</summary>
        P2K_TAKE_STATE_OK = 1,
        /// <summary>The user released the exposure button early.</summary>
        P2K_TAKE_STATE_ABORTED_BY_USER = 2,
        /// <summary>The device stopped the take because of an error.</summary>
        P2K_TAKE_STATE_ERROR = 3
    }
}
