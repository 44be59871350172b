using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.Logging;

namespace Evvovik.DataProcessing.Tools.SIMHandler
{
    /// <summary>
    /// Reads a SIM file: a sequence of stored images (parts), each a PAN frame, an AJAT frame or an
    /// axial volume slice. Layout (little-endian):
    /// int32 PartCount, then per part: int32 Type (0 PAN frame, 1 AJAT frame, 2 volume slice),
    /// int32 Width, Height, Index, Total, BitDepth; for frames float64[12] ProjMat (row by row),
    /// float32[3] RayDirection, int32 PartialImageNumber, TotalPartImages; for slices int32 SliceNr,
    /// float32 VoxelSizeX, VoxelSizeY, VoxelSizeZ; then Width*Height pixels row by row, float32 for a
    /// slice of BitDepth 16, else uint16.
    /// </summary>
    public class SIMReader
    {
        private const int PanFrame = 0;
        private const int AjatFrame = 1;
        private const int VolumeSlice = 2;

        private readonly byte[] _bytes;
        private readonly List<Part> _parts = new List<Part>();

        /// <summary>
        /// Parses the part headers of a SIM file's bytes; throws InvalidDataException when the
        /// bytes do not hold a whole SIM file.
        /// </summary>
        public SIMReader(byte[] bytes)
        {
            _bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(bytes)))
                {
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                        _parts.Add(ReadHeader(reader));
                    if (reader.BaseStream.Position != bytes.Length)
                        throw new InvalidDataException(string.Format("{0} bytes after the last of {1} parts", bytes.Length - reader.BaseStream.Position, count));
                }
            }
            catch (EndOfStreamException)
            {
                throw new InvalidDataException(string.Format("SIM data ends inside part {0}", _parts.Count));
            }
        }

        public int GetPartCount()
        {
            return _parts.Count;
        }

        /// <summary>
        /// Returns a new image of the part: BasicPANFrame&lt;ushort&gt;, BasicAjatFrame&lt;ushort&gt;, or an
        /// axial BasicVolumeSlice of ushort (float for BitDepth 16).
        /// </summary>
        public IGenericImage GetPart(int index)
        {
            var part = _parts[index];
            if (part.Type == VolumeSlice)
            {
                IGenericImage slice = part.IsFloat
                    ? (IGenericImage)new BasicVolumeSlice<float>(part.Width, part.Height, part.SliceNr, VolumeSliceOrientation.Axial, Pixels<float>(part))
                    : new BasicVolumeSlice<ushort>(part.Width, part.Height, part.SliceNr, VolumeSliceOrientation.Axial, Pixels<ushort>(part));
                slice.PixelSizeX = part.VoxelSize[0];
                slice.PixelSizeY = part.VoxelSize[1];
                return Describe(slice, part);
            }

            var frame = part.Type == AjatFrame
                ? new BasicAjatFrame<ushort>(part.Width, part.Height, Pixels<ushort>(part))
                : new BasicPANFrame<ushort>(part.Width, part.Height, Pixels<ushort>(part));
            frame.ProjMat = new ProjectionMatrix(part.ProjMat);
            frame.RayDirection = part.RayDirection;
            frame.PartialImageNumber = part.PartialImageNumber;
            frame.TotalPartImages = part.TotalPartImages;
            return Describe(frame, part);
        }

        /// <summary>
        /// Builds an axial volume from the slice parts of a SIM file (voxel sizes from the first
        /// slice). T is ushort for slices of BitDepth 12, float for BitDepth 16.
        /// </summary>
        public static BasicVolume<T> GetVolume<T>(string path, ILogger logger)
        {
            logger = logger ?? new Logger("SIMHandler");
            var reader = new SIMReader(File.ReadAllBytes(path));
            var slices = Enumerable.Range(0, reader._parts.Count).Where(i => reader._parts[i].Type == VolumeSlice).ToList();
            if (slices.Count == 0)
                throw new InvalidDataException(string.Format("{0} holds no volume slices", path));

            var first = reader._parts[slices[0]];
            var volume = new BasicVolume<T>(first.Width, first.Height, slices.Count, VolumeSliceOrientation.Axial)
            {
                VoxelSizeX = first.VoxelSize[0],
                VoxelSizeY = first.VoxelSize[1],
                VoxelSizeZ = first.VoxelSize[2]
            };
            foreach (int i in slices)
            {
                var slice = reader.GetPart(i) as IVolumeSlice<T>;
                if (slice == null)
                    throw new InvalidDataException(string.Format("Slice part {0} of {1} (bit depth {2}) does not hold {3} voxels", i, path, reader._parts[i].BitDepth, typeof(T).Name));
                volume.SetSlice(slice.SliceNr, slice);
            }
            logger.Info("Read volume {0}x{1}x{2} from {3}", volume.VolSizeX, volume.VolSizeY, volume.VolSizeZ, path);
            return volume;
        }

        private static IGenericImage Describe(IGenericImage image, Part part)
        {
            image.Index = part.Index;
            image.Total = part.Total;
            image.BitDepth = part.BitDepth;
            return image;
        }

        private T[] Pixels<T>(Part part)
        {
            var data = new T[part.Width * part.Height];
            Buffer.BlockCopy(_bytes, part.PixelOffset, data, 0, part.PixelBytes);
            return data;
        }

        private static Part ReadHeader(BinaryReader reader)
        {
            var part = new Part
            {
                Type = reader.ReadInt32(),
                Width = reader.ReadInt32(),
                Height = reader.ReadInt32(),
                Index = reader.ReadInt32(),
                Total = reader.ReadInt32(),
                BitDepth = reader.ReadInt32()
            };
            if (part.Width < 0 || part.Height < 0)
                throw new InvalidDataException(string.Format("Invalid part size {0}x{1}", part.Width, part.Height));
            switch (part.Type)
            {
                case PanFrame:
                case AjatFrame:
                    part.ProjMat = Enumerable.Range(0, 12).Select(i => reader.ReadDouble()).ToArray();
                    part.RayDirection = new Vector3F(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    part.PartialImageNumber = reader.ReadInt32();
                    part.TotalPartImages = reader.ReadInt32();
                    break;
                case VolumeSlice:
                    part.SliceNr = reader.ReadInt32();
                    part.VoxelSize = new[] { reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() };
                    break;
                default:
                    throw new InvalidDataException(string.Format("Unknown SIM part type {0}", part.Type));
            }
            part.PixelOffset = (int)reader.BaseStream.Position;
            part.PixelBytes = part.Width * part.Height * (part.IsFloat ? sizeof(float) : sizeof(ushort));
            if (part.PixelOffset + (long)part.PixelBytes > reader.BaseStream.Length)
                throw new EndOfStreamException();
            reader.BaseStream.Seek(part.PixelBytes, SeekOrigin.Current);
            return part;
        }

        private class Part
        {
            public int Type, Width, Height, Index, Total, BitDepth;
            public double[] ProjMat;
            public Vector3F RayDirection;
            public int PartialImageNumber, TotalPartImages, SliceNr;
            public float[] VoxelSize;
            public int PixelOffset, PixelBytes;

            public bool IsFloat
            {
                get { return Type == VolumeSlice && BitDepth == 16; }
            }
        }
    }
}
