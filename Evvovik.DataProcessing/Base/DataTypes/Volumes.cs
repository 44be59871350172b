using System;
using System.Collections.Generic;
using Evvovik.Acquisition.Common.Defines.Media;

namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// Completion state of a volume, set by the component that fills it.
    /// </summary>
    public enum SegmentState
    {
        /// <summary>The volume is still being filled.</summary>
        Unchanged = 0,

        /// <summary>The volume data is complete.</summary>
        Changed = 1
    }

    /// <summary>
    /// A volume of any voxel type. Sizes are in voxels along x, y and z; voxel sizes in mm.
    /// </summary>
    public interface IVolume : IDPDataObject
    {
        int VolSizeX { get; }
        int VolSizeY { get; }
        int VolSizeZ { get; }
        float VoxelSizeX { get; }
        float VoxelSizeY { get; }
        float VoxelSizeZ { get; }

        /// <summary>
        /// Position of the volume in mm (x, y, z).
        /// </summary>
        double[] Origin { get; set; }

        /// <summary>
        /// Sizes, voxel sizes and origin of the volume as a new parameter object.
        /// </summary>
        VolumeParameter VolParameter { get; }

        /// <summary>
        /// Orientation of the slices the volume stores.
        /// </summary>
        VolumeSliceOrientation Orientation { get; }

        /// <summary>
        /// Frees the data of all slices; a slice is allocated again with Allocate().
        /// </summary>
        void Clean();

        void SetComplete(int state);
        void SetComplete(SegmentState state);
    }

    /// <summary>
    /// A volume of voxels of type T, stored as slices.
    /// </summary>
    public interface IVolume<T> : IVolume
    {
        /// <summary>
        /// Returns the stored slice with the given number (the live slice, not a copy).
        /// </summary>
        IVolumeSlice<T> GetSlice(int index);

        /// <summary>
        /// Returns the slice with the given number in the given orientation: the stored slice when
        /// the orientation is the volume's own, else a copy extracted from the volume.
        /// </summary>
        IVolumeSlice<T> GetSlice(int index, VolumeSliceOrientation orientation);

        /// <summary>
        /// Returns the stored slices in order.
        /// </summary>
        IEnumerable<IVolumeSlice<T>> GetSlices();

        /// <summary>
        /// Replaces the stored slice with the given number.
        /// </summary>
        void SetSlice(int index, IVolumeSlice<T> slice);

        /// <summary>
        /// Returns the voxel at (x, y, z); voxels of unallocated slices read as default(T).
        /// </summary>
        T At(int x, int y, int z);
    }

    /// <summary>
    /// A slice of a volume.
    /// Axial (XY) slices are VolSizeX x VolSizeY pixels and numbered along z, coronal (XZ) slices
    /// VolSizeX x VolSizeZ numbered along y, sagittal (YZ) slices VolSizeY x VolSizeZ numbered
    /// along x. Pixel (u, v) is Data[v * Width + u].
    /// </summary>
    public interface IVolumeSlice<T> : IImage<T>
    {
        int SliceNr { get; }
        VolumeSliceOrientation Orientation { get; }

        /// <summary>
        /// The parameters of the volume the slice belongs to.
        /// </summary>
        VolumeParameter VolumeParameter { get; set; }

        /// <summary>
        /// True when the slice has a pixel array.
        /// </summary>
        bool Allocated { get; }

        /// <summary>
        /// Gives the slice a new zero-filled pixel array.
        /// </summary>
        void Allocate();
    }

    /// <summary>
    /// A volume slice.
    /// </summary>
    public class BasicVolumeSlice<T> : BasicImage<T>, IVolumeSlice<T>
    {
        /// <summary>
        /// Creates a zero-filled slice.
        /// </summary>
        public BasicVolumeSlice(int width, int height, int sliceNr, VolumeSliceOrientation orientation)
            : base(width, height)
        {
            SliceNr = sliceNr;
            Orientation = orientation;
        }

        /// <summary>
        /// Creates an axial slice number 0 on the given pixel array (not copied).
        /// </summary>
        public BasicVolumeSlice(int width, int height, T[] data)
            : base(width, height, data)
        {
            Orientation = VolumeSliceOrientation.Axial;
        }

        /// <summary>
        /// Creates a slice on the given pixel array (not copied).
        /// </summary>
        public BasicVolumeSlice(int width, int height, int sliceNr, VolumeSliceOrientation orientation, T[] data)
            : base(width, height, data)
        {
            SliceNr = sliceNr;
            Orientation = orientation;
        }

        public int SliceNr { get; set; }
        public VolumeSliceOrientation Orientation { get; set; }
        public VolumeParameter VolumeParameter { get; set; }

        public bool Allocated
        {
            get { return Data != null; }
        }

        public void Allocate()
        {
            Data = new T[Width * Height];
        }

        internal void Free()
        {
            Data = null;
        }
    }

    /// <summary>
    /// A volume stored as slices of one orientation (axial unless given otherwise). The slices are
    /// allocated when the volume is created.
    /// </summary>
    public class BasicVolume<T> : BasicDPDataObject, IVolume<T>
    {
        private readonly BasicVolumeSlice<T>[] _slices;
        private readonly int _axis;

        public BasicVolume(int volSizeX, int volSizeY, int volSizeZ, VolumeSliceOrientation orientation)
        {
            if (volSizeX < 0 || volSizeY < 0 || volSizeZ < 0)
                throw new ArgumentOutOfRangeException(nameof(volSizeX), string.Format("Invalid volume size {0}x{1}x{2}", volSizeX, volSizeY, volSizeZ));
            VolSizeX = volSizeX;
            VolSizeY = volSizeY;
            VolSizeZ = volSizeZ;
            VoxelSizeX = 1f;
            VoxelSizeY = 1f;
            VoxelSizeZ = 1f;
            Origin = new double[3];
            Orientation = orientation;
            _axis = AxisOf(orientation);

            int width, height;
            SliceSize(_axis, out width, out height);
            _slices = new BasicVolumeSlice<T>[SizeAlong(_axis)];
            for (int i = 0; i < _slices.Length; i++)
                _slices[i] = new BasicVolumeSlice<T>(width, height, i, orientation);
        }

        public BasicVolume(VolumeParameter parameter)
            : this(parameter, VolumeSliceOrientation.Axial)
        {
        }

        public BasicVolume(VolumeParameter parameter, VolumeSliceOrientation orientation)
            : this(parameter.VolSizeX, parameter.VolSizeY, parameter.VolSizeZ, orientation)
        {
            VoxelSizeX = (float)parameter.VoxelSizeX;
            VoxelSizeY = (float)parameter.VoxelSizeY;
            VoxelSizeZ = (float)parameter.VoxelSizeZ;
            Origin = parameter.Origin ?? new double[3];
        }

        public int VolSizeX { get; private set; }
        public int VolSizeY { get; private set; }
        public int VolSizeZ { get; private set; }
        public float VoxelSizeX { get; set; }
        public float VoxelSizeY { get; set; }
        public float VoxelSizeZ { get; set; }
        public double[] Origin { get; set; }
        public VolumeSliceOrientation Orientation { get; private set; }

        /// <summary>
        /// The completion state last given to SetComplete.
        /// </summary>
        public SegmentState CompleteState { get; private set; }

        public VolumeParameter VolParameter
        {
            get
            {
                return new VolumeParameter
                {
                    VolSizeX = VolSizeX,
                    VolSizeY = VolSizeY,
                    VolSizeZ = VolSizeZ,
                    VoxelSizeX = VoxelSizeX,
                    VoxelSizeY = VoxelSizeY,
                    VoxelSizeZ = VoxelSizeZ,
                    Origin = Origin
                };
            }
        }

        public void Clean()
        {
            foreach (var slice in _slices)
                slice.Free();
        }

        public void SetComplete(int state)
        {
            SetComplete((SegmentState)state);
        }

        public void SetComplete(SegmentState state)
        {
            CompleteState = state;
        }

        public IVolumeSlice<T> GetSlice(int index)
        {
            if (index < 0 || index >= _slices.Length)
                throw new ArgumentOutOfRangeException(nameof(index), string.Format("Slice {0} is outside 0..{1}", index, _slices.Length - 1));
            return Describe(_slices[index]);
        }

        public IVolumeSlice<T> GetSlice(int index, VolumeSliceOrientation orientation)
        {
            int axis = AxisOf(orientation);
            if (axis == _axis)
                return GetSlice(index);
            if (index < 0 || index >= SizeAlong(axis))
                throw new ArgumentOutOfRangeException(nameof(index), string.Format("Slice {0} is outside 0..{1}", index, SizeAlong(axis) - 1));

            int width, height;
            SliceSize(axis, out width, out height);
            var slice = new BasicVolumeSlice<T>(width, height, index, orientation);
            var data = slice.Data;
            for (int v = 0; v < height; v++)
            {
                for (int u = 0; u < width; u++)
                {
                    switch (axis)
                    {
                        case 2:
                            data[v * width + u] = At(u, v, index);
                            break;
                        case 1:
                            data[v * width + u] = At(u, index, v);
                            break;
                        default:
                            data[v * width + u] = At(index, u, v);
                            break;
                    }
                }
            }
            slice.CopyMetaDataIndices(this);
            return Describe(slice);
        }

        public IEnumerable<IVolumeSlice<T>> GetSlices()
        {
            var slices = new IVolumeSlice<T>[_slices.Length];
            for (int i = 0; i < _slices.Length; i++)
                slices[i] = Describe(_slices[i]);
            return slices;
        }

        /// <summary>
        /// Replaces the stored slice. A <see cref="BasicVolumeSlice{T}"/> is stored itself (its
        /// number and orientation are set to the volume's), any other slice is stored on its data.
        /// </summary>
        public void SetSlice(int index, IVolumeSlice<T> slice)
        {
            if (slice == null)
                throw new ArgumentNullException(nameof(slice));
            if (index < 0 || index >= _slices.Length)
                throw new ArgumentOutOfRangeException(nameof(index), string.Format("Slice {0} is outside 0..{1}", index, _slices.Length - 1));
            int width, height;
            SliceSize(_axis, out width, out height);
            if (slice.Width != width || slice.Height != height)
                throw new ArgumentException(string.Format("Slice is {0}x{1}, the volume needs {2}x{3}", slice.Width, slice.Height, width, height), nameof(slice));

            var stored = slice as BasicVolumeSlice<T>;
            if (stored == null)
                stored = new BasicVolumeSlice<T>(width, height, index, Orientation, slice.Data ?? new T[width * height]);
            stored.SliceNr = index;
            stored.Orientation = Orientation;
            _slices[index] = stored;
            Describe(stored);
        }

        public T At(int x, int y, int z)
        {
            if (x < 0 || x >= VolSizeX || y < 0 || y >= VolSizeY || z < 0 || z >= VolSizeZ)
                throw new ArgumentOutOfRangeException(nameof(x), string.Format("Voxel ({0},{1},{2}) is outside the volume", x, y, z));
            T[] data;
            switch (_axis)
            {
                case 2:
                    data = _slices[z].Data;
                    return data == null ? default(T) : data[y * VolSizeX + x];
                case 1:
                    data = _slices[y].Data;
                    return data == null ? default(T) : data[z * VolSizeX + x];
                default:
                    data = _slices[x].Data;
                    return data == null ? default(T) : data[z * VolSizeY + y];
            }
        }

        /// <summary>
        /// Returns all voxels, x fastest, then y, then z; unallocated slices give zeros.
        /// </summary>
        public override byte[] GetDataAsByteArray()
        {
            if (_axis == 2)
            {
                int sliceBytes = Buffer.ByteLength(new T[1]) * VolSizeX * VolSizeY;
                var bytes = new byte[(long)sliceBytes * _slices.Length];
                for (int z = 0; z < _slices.Length; z++)
                {
                    if (_slices[z].Data != null)
                        Buffer.BlockCopy(_slices[z].Data, 0, bytes, z * sliceBytes, sliceBytes);
                }
                return bytes;
            }

            var all = new T[(long)VolSizeX * VolSizeY * VolSizeZ];
            int n = 0;
            for (int z = 0; z < VolSizeZ; z++)
                for (int y = 0; y < VolSizeY; y++)
                    for (int x = 0; x < VolSizeX; x++)
                        all[n++] = At(x, y, z);
            return ToByteArray(all);
        }

        /// <summary>
        /// Sets pixel sizes and volume parameters of a slice from the volume.
        /// </summary>
        private BasicVolumeSlice<T> Describe(BasicVolumeSlice<T> slice)
        {
            switch (AxisOf(slice.Orientation))
            {
                case 2:
                    slice.PixelSizeX = VoxelSizeX;
                    slice.PixelSizeY = VoxelSizeY;
                    break;
                case 1:
                    slice.PixelSizeX = VoxelSizeX;
                    slice.PixelSizeY = VoxelSizeZ;
                    break;
                default:
                    slice.PixelSizeX = VoxelSizeY;
                    slice.PixelSizeY = VoxelSizeZ;
                    break;
            }
            slice.VolumeParameter = VolParameter;
            return slice;
        }

        /// <summary>
        /// 2 for axial (slices along z), 1 for coronal (along y), 0 for sagittal (along x).
        /// </summary>
        private static int AxisOf(VolumeSliceOrientation orientation)
        {
            switch (orientation)
            {
                case VolumeSliceOrientation.Axial:
                    return 2;
                case VolumeSliceOrientation.Coronal:
                    return 1;
                case VolumeSliceOrientation.Sagittal:
                    return 0;
                default:
                    throw new ArgumentException(string.Format("Slice orientation {0} is not supported by a volume", orientation), nameof(orientation));
            }
        }

        private int SizeAlong(int axis)
        {
            return axis == 2 ? VolSizeZ : axis == 1 ? VolSizeY : VolSizeX;
        }

        private void SliceSize(int axis, out int width, out int height)
        {
            width = axis == 0 ? VolSizeY : VolSizeX;
            height = axis == 2 ? VolSizeY : VolSizeZ;
        }
    }
}
