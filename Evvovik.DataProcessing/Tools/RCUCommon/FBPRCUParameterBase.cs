using System;

namespace Evvovik.DataProcessing.Tools.RCUCommon
{
    /// <summary>
    /// The volume settings of the cone-beam reconstruction units. A zero in any size (or voxel
    /// size) asks for the sizes worked out from the recording; an all-zero origin for the origin
    /// that centres the volume on the rotation centre.
    /// <code>
    /// &lt;VolSizeX&gt;48&lt;/VolSizeX&gt;&lt;VolSizeY&gt;48&lt;/VolSizeY&gt;&lt;VolSizeZ&gt;48&lt;/VolSizeZ&gt;
    /// &lt;VoxelSizeX&gt;0.4&lt;/VoxelSizeX&gt;&lt;VoxelSizeY&gt;0.4&lt;/VoxelSizeY&gt;&lt;VoxelSizeZ&gt;0.4&lt;/VoxelSizeZ&gt;
    /// &lt;Origin&gt;&lt;double&gt;-9.4&lt;/double&gt;&lt;double&gt;-9.4&lt;/double&gt;&lt;double&gt;-9.4&lt;/double&gt;&lt;/Origin&gt;
    /// </code>
    /// </summary>
    [Serializable]
    public class FBPRCUParameterBase
    {
        public FBPRCUParameterBase()
        {
            Origin = new double[3];
        }

        /// <summary>Volume size in voxels.</summary>
        public int VolSizeX { get; set; }
        public int VolSizeY { get; set; }
        public int VolSizeZ { get; set; }

        /// <summary>Voxel size in mm.</summary>
        public float VoxelSizeX { get; set; }
        public float VoxelSizeY { get; set; }
        public float VoxelSizeZ { get; set; }

        /// <summary>Centre of voxel (0, 0, 0) in mm (x, y, z; a fourth value is the homogeneous 1).</summary>
        public double[] Origin { get; set; }

        /// <summary>A copy of the same type with its own origin array.</summary>
        public FBPRCUParameterBase Clone()
        {
            var copy = (FBPRCUParameterBase)MemberwiseClone();
            copy.Origin = (double[])Origin.Clone();
            return copy;
        }
    }
}
