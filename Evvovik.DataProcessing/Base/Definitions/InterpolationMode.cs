namespace Evvovik.DataProcessing.Base.Definitions
{
    /// <summary>
    /// How a back-projection reads the detector value at a projected voxel position.
    /// </summary>
    public enum InterpolationMode
    {
        /// <summary>The nearest pixel.</summary>
        None = 0,

        /// <summary>Bilinear interpolation of the four pixels around the position.</summary>
        Linear = 1
    }
}
