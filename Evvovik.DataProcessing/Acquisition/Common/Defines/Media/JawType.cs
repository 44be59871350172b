namespace Evvovik.Acquisition.Common.Defines.Media
{
    /// <summary>
    /// Collimator (jaw) in use for a panoramic recording.
    /// </summary>
    public enum JawType
    {
        NormalJaw = 0,
        CONUS = 1,
        HJJaw = 2
    }
}
