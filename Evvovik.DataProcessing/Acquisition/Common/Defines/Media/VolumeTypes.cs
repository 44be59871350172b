namespace Evvovik.Acquisition.Common.Defines.Media
{
    /// <summary>
    /// Orientation of a volume slice. The spellings the code uses are aliases of one value.
    /// </summary>
    public enum VolumeSliceOrientation
    {
        Axial = 0,
        AXIAL = Axial,
        XY = Axial,
        Coronal = 1,
        CORONAL = Coronal,
        XZ = Coronal,
        Sagittal = 2,
        SAGITTAL = Sagittal,
        YZ = Sagittal,
        Custom = 3,
        ReferenceAxial = 4,
        ReferenceCoronary = 5,
        ReferenceSagittal = 6
    }

    /// <summary>
    /// Size, voxel size (mm) and origin (mm) of a volume.
    /// </summary>
    public class VolumeParameter
    {
        public VolumeParameter()
        {
            Origin = new double[3];
        }

        public VolumeParameter(VolumeParameter other)
        {
            VolSizeX = other.VolSizeX;
            VolSizeY = other.VolSizeY;
            VolSizeZ = other.VolSizeZ;
            VoxelSizeX = other.VoxelSizeX;
            VoxelSizeY = other.VoxelSizeY;
            VoxelSizeZ = other.VoxelSizeZ;
            Origin = (double[])other.Origin.Clone();
        }

        public int VolSizeX { get; set; }
        public int VolSizeY { get; set; }
        public int VolSizeZ { get; set; }
        public double VoxelSizeX { get; set; }
        public double VoxelSizeY { get; set; }
        public double VoxelSizeZ { get; set; }
        public double[] Origin { get; set; }
    }
}
