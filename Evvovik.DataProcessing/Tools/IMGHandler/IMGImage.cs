using System;
using System.IO;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Tools.IMGHandler
{
    /// <summary>
    /// A projection read from an IMG file: a little-endian header of five 32-bit integers
    /// (Width, Height, Index, Total, BitDepth) followed by Width x Height 16-bit pixels, row by
    /// row. The constructor reads the size; <see cref="LoadImage"/> reads the rest.
    /// </summary>
    public class IMGImage : BasicProjectionImage<ushort>
    {
        private const int HeaderSize = 5 * sizeof(int);
        private readonly byte[] _file;

        public IMGImage(byte[] file)
            : base(ReadHeader(file, 0), ReadHeader(file, 1))
        {
            _file = file;
        }

        /// <summary>Reads index, total, bit depth and the pixels.</summary>
        public void LoadImage()
        {
            Index = ReadHeader(_file, 2);
            Total = ReadHeader(_file, 3);
            BitDepth = ReadHeader(_file, 4);
            var length = Width * Height * sizeof(ushort);
            if (_file.Length < HeaderSize + length)
                throw new InvalidDataException(string.Format("IMG file holds {0} bytes, {1} needed", _file.Length, HeaderSize + length));
            Buffer.BlockCopy(_file, HeaderSize, Data, 0, length);
        }

        private static int ReadHeader(byte[] file, int field)
        {
            if (file == null || file.Length < HeaderSize)
                throw new InvalidDataException("IMG file shorter than its header");
            return BitConverter.ToInt32(file, field * sizeof(int));
        }
    }
}
