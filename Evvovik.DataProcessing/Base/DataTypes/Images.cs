using System;
using System.Runtime.InteropServices;

namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// An image of any pixel type.
    /// </summary>
    public interface IGenericImage : IDPDataObject
    {
        /// <summary>
        /// Position of the image in its series (used to restore the order).
        /// </summary>
        int Index { get; set; }

        /// <summary>
        /// Number of images in the series.
        /// </summary>
        int Total { get; set; }

        int Width { get; }
        int Height { get; }

        /// <summary>
        /// Number of significant bits per pixel.
        /// </summary>
        int BitDepth { get; set; }

        /// <summary>
        /// Region of interest in pixels; the whole image unless set otherwise.
        /// </summary>
        IRoi Roi { get; set; }

        /// <summary>
        /// Pixel width in mm.
        /// </summary>
        float PixelSizeX { get; set; }

        /// <summary>
        /// Pixel height in mm.
        /// </summary>
        float PixelSizeY { get; set; }
    }

    /// <summary>
    /// An image with pixels of type T, stored row by row: pixel (x, y) is Data[y * Width + x].
    /// </summary>
    public interface IImage<T> : IGenericImage
    {
        T[] Data { get; }

        /// <summary>
        /// Mirrors the image vertically in place (first row becomes last).
        /// </summary>
        void FlipUpDown();
    }

    /// <summary>
    /// A projection image (an X-ray of one position of a scan).
    /// </summary>
    public interface IProjection : IGenericImage
    {
    }

    /// <summary>
    /// An OPG (panoramic) image.
    /// </summary>
    public interface IOPGImage<T> : IImage<T>
    {
    }

    /// <summary>
    /// An image from the AJAT sensor libraries.
    /// </summary>
    public interface IAjatImage<T> : IImage<T>
    {
    }

    /// <summary>
    /// Plain image with a pixel array.
    /// </summary>
    public class BasicImage<T> : BasicDPDataObject, IImage<T>
    {
        /// <summary>
        /// Creates a zero-filled image.
        /// </summary>
        public BasicImage(int width, int height)
            : this(width, height, true)
        {
        }

        /// <summary>
        /// Creates an image on the given pixel array (not copied), which must hold width*height pixels.
        /// </summary>
        public BasicImage(int width, int height, T[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length != CheckSize(width, height))
                throw new ArgumentException(string.Format("Data holds {0} pixels, {1}x{2} expected", data.Length, width, height), nameof(data));
            Init(width, height);
            Data = data;
        }

        /// <summary>
        /// Copies the image: pixels, image properties and metadata indices.
        /// </summary>
        public BasicImage(IImage<T> source)
            : this(source.Width, source.Height, source.Data == null ? null : (T[])source.Data.Clone())
        {
            CopyImageProperties(source);
        }

        /// <summary>
        /// Creates a zero-filled image, or one without pixel array when allocate is false.
        /// </summary>
        protected BasicImage(int width, int height, bool allocate)
        {
            int size = CheckSize(width, height);
            Init(width, height);
            Data = allocate ? new T[size] : null;
        }

        public T[] Data { get; protected set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Index { get; set; }
        public int Total { get; set; }
        public int BitDepth { get; set; }
        public IRoi Roi { get; set; }
        public float PixelSizeX { get; set; }
        public float PixelSizeY { get; set; }

        public void FlipUpDown()
        {
            if (Data == null)
                return;
            var row = new T[Width];
            for (int top = 0, bottom = Height - 1; top < bottom; top++, bottom--)
            {
                Array.Copy(Data, top * Width, row, 0, Width);
                Array.Copy(Data, bottom * Width, Data, top * Width, Width);
                Array.Copy(row, 0, Data, bottom * Width, Width);
            }
        }

        public override byte[] GetDataAsByteArray()
        {
            return ToByteArray(Data);
        }

        /// <summary>
        /// Takes over Index, Total, BitDepth, Roi, pixel sizes and metadata indices of the source.
        /// </summary>
        internal void CopyImageProperties(IGenericImage source)
        {
            Index = source.Index;
            Total = source.Total;
            BitDepth = source.BitDepth;
            Roi = source.Roi == null ? null : new BasicRoi(source.Roi.X, source.Roi.Y, source.Roi.Width, source.Roi.Height);
            PixelSizeX = source.PixelSizeX;
            PixelSizeY = source.PixelSizeY;
            CopyMetaDataIndices(source);
        }

        private void Init(int width, int height)
        {
            Width = width;
            Height = height;
            BitDepth = typeof(T).IsPrimitive ? Marshal.SizeOf(typeof(T)) * 8 : 0;
            Roi = new BasicRoi(0, 0, width, height);
            PixelSizeX = 1f;
            PixelSizeY = 1f;
        }

        private static int CheckSize(int width, int height)
        {
            if (width < 0 || height < 0)
                throw new ArgumentOutOfRangeException(nameof(width), string.Format("Invalid image size {0}x{1}", width, height));
            return width * height;
        }
    }

    /// <summary>
    /// A projection image.
    /// </summary>
    public class BasicProjectionImage<T> : BasicImage<T>, IProjection
    {
        public BasicProjectionImage(int width, int height)
            : base(width, height)
        {
        }

        public BasicProjectionImage(int width, int height, T[] data)
            : base(width, height, data)
        {
        }

        public BasicProjectionImage(IImage<T> source)
            : base(source)
        {
        }
    }

    /// <summary>
    /// An OPG (panoramic) image.
    /// </summary>
    public class BasicOPGImage<T> : BasicImage<T>, IOPGImage<T>
    {
        public BasicOPGImage(int width, int height)
            : base(width, height)
        {
        }

        public BasicOPGImage(int width, int height, T[] data)
            : base(width, height, data)
        {
        }

        public BasicOPGImage(IImage<T> source)
            : base(source)
        {
        }
    }

    /// <summary>
    /// An image from the AJAT sensor libraries.
    /// </summary>
    public class BasicAjatImage<T> : BasicImage<T>, IAjatImage<T>
    {
        public BasicAjatImage(int width, int height)
            : base(width, height)
        {
        }

        public BasicAjatImage(int width, int height, T[] data)
            : base(width, height, data)
        {
        }
    }
}
