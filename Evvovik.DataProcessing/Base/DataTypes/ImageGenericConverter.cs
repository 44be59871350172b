using System;
using System.Linq.Expressions;

namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// Converts images between pixel types.
    /// </summary>
    public static class ImageGenericConverter
    {
        /// <summary>
        /// Returns a new image with every pixel cast from TIn to TOut (as a C# cast does), of the
        /// same kind as the input (volume slice, projection or plain image), with the input's
        /// image properties and metadata indices. The input is not changed.
        /// </summary>
        public static IImage<TOut> ConvertImage<TIn, TOut>(IImage<TIn> image)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));

            var data = new TOut[image.Width * image.Height];
            if (image.Data != null)
            {
                var convert = PixelConverter<TIn, TOut>.Convert;
                for (int i = 0; i < data.Length; i++)
                    data[i] = convert(image.Data[i]);
            }

            BasicImage<TOut> result;
            var slice = image as IVolumeSlice<TIn>;
            if (slice != null)
            {
                result = new BasicVolumeSlice<TOut>(image.Width, image.Height, slice.SliceNr, slice.Orientation, data)
                {
                    VolumeParameter = slice.VolumeParameter
                };
            }
            else if (image is IProjection)
            {
                result = new BasicProjectionImage<TOut>(image.Width, image.Height, data);
            }
            else
            {
                result = new BasicImage<TOut>(image.Width, image.Height, data);
            }
            result.CopyImageProperties(image);
            return result;
        }

        /// <summary>
        /// The compiled cast from TIn to TOut.
        /// </summary>
        private static class PixelConverter<TIn, TOut>
        {
            public static readonly Func<TIn, TOut> Convert = Create();

            private static Func<TIn, TOut> Create()
            {
                var pixel = Expression.Parameter(typeof(TIn), "pixel");
                return Expression.Lambda<Func<TIn, TOut>>(Expression.Convert(pixel, typeof(TOut)), pixel).Compile();
            }
        }
    }
}
