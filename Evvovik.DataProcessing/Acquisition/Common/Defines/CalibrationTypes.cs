namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// Main type of a device calibration file: the modality it belongs to.
    /// </summary>
    public enum CALIB_MAIN_TYPE
    {
        CALIB_MAIN_TYPE_UNKNOWN = 0,
        CALIB_MAIN_TYPE_PAN = 1,
        CALIB_MAIN_TYPE_CEPH = 2,
        CALIB_MAIN_TYPE_3D = 3
    }

    /// <summary>
    /// Sub type of a device calibration file: what it calibrates.
    /// </summary>
    public enum CALIB_SUB_TYPE
    {
        CALIB_SUB_TYPE_UNKNOWN = 0,
        /// <summary>Geometry (projection matrices).</summary>
        CALIB_SUB_TYPE_GEOMETRY = 1,
        CALIB_SUB_TYPE_SHADING = 2,
        CALIB_SUB_TYPE_BLEMISHMAP = 3,
        CALIB_SUB_TYPE_DARK = 4,
        CALIB_SUB_TYPE_DIAPHRAGM = 5
    }
}
