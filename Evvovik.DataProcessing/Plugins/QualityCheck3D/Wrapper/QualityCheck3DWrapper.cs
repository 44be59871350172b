using System;
using System.Linq;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.QualityCheck3DCommon;

namespace Evvovik.DataProcessing.Plugins.QualityCheck3D.Wrapper
{
    /// <summary>
    /// The measurements of the 3D quality check (21CFR1020.33) on a volume slice or a projection.
    /// A ROI is given in mm relative to the image centre (XPosMM/YPosMM its corner with the smaller
    /// coordinates) and converted to pixels with the image's pixel size.
    /// </summary>
    public class QualityCheck3DWrapper : IDisposable
    {
        private Tuple<float[], float[]> _mtf = Tuple.Create(new float[0], new float[0]);

        /// <summary>Mean grey value in the ROI.</summary>
        public float Mean<T>(IImage<T> image, QualityCheck3DROI roi)
        {
            var floatImage = image as IImage<float> ?? ImageGenericConverter.ConvertImage<T, float>(image);
            return (float)Stats(floatImage, ToPixels(floatImage, roi)).Item1;
        }

        /// <summary>Contrast of the two ROIs: |m1 - m2| / (m1 + m2).</summary>
        public float Contrast(IImage<float> slice, QualityCheck3DROI roi1, QualityCheck3DROI roi2)
        {
            double m1 = Mean(slice, roi1), m2 = Mean(slice, roi2);
            return (float)(Math.Abs(m1 - m2) / (m1 + m2));
        }

        /// <summary>
        /// Contrast scale of two reference materials: |mu1 - mu2| / |CT1 - CT2|, mu the linear
        /// attenuation coefficients, CT the mean CT numbers in their ROIs.
        /// </summary>
        public float ContrastScale(IImage<float> slice, QualityCheck3DROI roi1, float mu1, QualityCheck3DROI roi2, float mu2)
        {
            return (float)(Math.Abs(mu1 - mu2) / Math.Abs((double)Mean(slice, roi1) - Mean(slice, roi2)));
        }

        /// <summary>
        /// Noise in percent of the reference material's attenuation: 100 * |CS| * sd / mu, sd the
        /// CT number standard deviation in the ROI.
        /// </summary>
        public float Noise(IImage<float> slice, QualityCheck3DROI roi, float mu, float contrastScale)
        {
            return (float)(100.0 * Math.Abs(contrastScale) * Stats(slice, ToPixels(slice, roi)).Item2 / mu);
        }

        /// <summary>Signal-to-noise ratio in the ROI: mean / standard deviation.</summary>
        public float SNR(IImage<float> slice, QualityCheck3DROI roi)
        {
            var stats = Stats(slice, ToPixels(slice, roi));
            return (float)(stats.Item1 / stats.Item2);
        }

        /// <summary>
        /// MTF of the edge in the ROI: the edge spread function (mean profile across the edge), its
        /// derivative (line spread function, Hann-windowed around its peak), the modulus of its
        /// Fourier transform normalised to 1 at frequency 0. Returns the frequencies in lp/mm where it
        /// falls to 0.1 and 0.5 (NaN when it does not); the curve is kept for <see cref="MTF"/>.
        /// </summary>
        public Tuple<float, float> MTF10(IImage<float> slice, QualityCheck3DROI roi)
        {
            bool alongX;
            var esf = EdgeProfile(slice, ToPixels(slice, roi), out alongX);
            if (esf.Length < 3)
                throw new ArgumentException("The MTF ROI is too small for an edge profile");
            double sign = esf[esf.Length - 1] >= esf[0] ? 1 : -1;
            var lsf = Enumerable.Range(0, esf.Length - 1).Select(i => sign * (esf[i + 1] - esf[i])).ToArray();
            // Hann window centred on the peak, against the noise of the tails
            int peak = Array.IndexOf(lsf, lsf.Max());
            double half = Math.Max(peak, lsf.Length - 1 - peak) + 1;
            for (int i = 0; i < lsf.Length; i++)
                lsf[i] *= 0.5 * (1 + Math.Cos(Math.PI * (i - peak) / half));

            // zero-padded to at least 64 samples for a finer frequency sampling
            int n = 64;
            while (n < 4 * lsf.Length)
                n *= 2;
            double pixelSize = alongX ? slice.PixelSizeX : slice.PixelSizeY;
            var mtf = new float[n / 2 + 1];
            var frequencies = new float[n / 2 + 1];
            double dc = lsf.Sum();
            for (int k = 0; k <= n / 2; k++)
            {
                double re = 0, im = 0;
                for (int i = 0; i < lsf.Length; i++)
                {
                    re += lsf[i] * Math.Cos(2 * Math.PI * k * i / n);
                    im -= lsf[i] * Math.Sin(2 * Math.PI * k * i / n);
                }
                mtf[k] = (float)(Math.Sqrt(re * re + im * im) / Math.Abs(dc));
                frequencies[k] = (float)(k / (n * pixelSize));
            }
            _mtf = Tuple.Create(mtf, frequencies);
            return Tuple.Create(Crossing(mtf, frequencies, 0.1f), Crossing(mtf, frequencies, 0.5f));
        }

        /// <summary>The MTF curve of the last <see cref="MTF10"/> call and its frequencies in lp/mm.</summary>
        public Tuple<float[], float[]> MTF()
        {
            return _mtf;
        }

        /// <summary>
        /// Bounded local search: each ROI may move by up to half its size. The contrast ROI1 and
        /// the SNR ROI go to the most uniform place (lowest standard deviation; the SNR ROI only
        /// where the mean exceeds minGVOffset) when that lowers the deviation by more than the
        /// fraction minVariationThresh; contrast ROI2 goes onto its structure (highest mean, lowest
        /// when dark) when that changes the mean by more than minGVOffset; the MTF ROI is centred
        /// on its edge when the edge step exceeds minGVOffset.
        /// </summary>
        public void OptimizeROIs(IImage<float> slice, float minVariationThresh, float minGVOffset, ref QualityCheck3DROI contrastRoi1,
            ref QualityCheck3DROI contrastRoi2, bool isRoi2DarkStructure, ref QualityCheck3DROI mtfRoi, ref QualityCheck3DROI snrRoi)
        {
            contrastRoi1 = Search(slice, contrastRoi1, r => Stats(slice, r).Item2, start => minVariationThresh * start);
            contrastRoi2 = Search(slice, contrastRoi2, r => (isRoi2DarkStructure ? 1 : -1) * Stats(slice, r).Item1, start => minGVOffset);
            snrRoi = Search(slice, snrRoi, r =>
            {
                var stats = Stats(slice, r);
                return stats.Item1 > minGVOffset ? stats.Item2 : double.MaxValue;
            }, start => minVariationThresh * start);
            mtfRoi = Search(slice, mtfRoi, r =>
            {
                bool alongX;
                var esf = EdgeProfile(slice, r, out alongX);
                if (esf.Max() - esf.Min() <= minGVOffset)
                    return double.MaxValue;
                int edge = Enumerable.Range(0, esf.Length - 1).OrderByDescending(i => Math.Abs(esf[i + 1] - esf[i])).First();
                return Math.Abs(edge + 1 - esf.Length / 2.0);
            }, start => 0);
        }

        /// <summary>Draws the ROI outline into the image in the image's brightest grey value.</summary>
        public void RenderROIToImage<T>(ref IImage<T> image, QualityCheck3DROI roi)
        {
            var r = ToPixels(image, roi);
            var value = image.Data.Max();
            for (int x = r.X; x < r.X + r.Width; x++)
            {
                image.Data[r.Y * image.Width + x] = value;
                image.Data[(r.Y + r.Height - 1) * image.Width + x] = value;
            }
            for (int y = r.Y; y < r.Y + r.Height; y++)
            {
                image.Data[y * image.Width + r.X] = value;
                image.Data[y * image.Width + r.X + r.Width - 1] = value;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>The ROI in pixels, clipped to the image; throws when nothing of it lies in the image.</summary>
        internal static BasicRoi ToPixels(IGenericImage image, QualityCheck3DROI roi)
        {
            int x0 = Math.Max(0, (int)Math.Round(image.Width / 2.0 + roi.XPosMM / image.PixelSizeX));
            int y0 = Math.Max(0, (int)Math.Round(image.Height / 2.0 + roi.YPosMM / image.PixelSizeY));
            int x1 = Math.Min(image.Width, (int)Math.Round(image.Width / 2.0 + (roi.XPosMM + roi.WidthMM) / image.PixelSizeX));
            int y1 = Math.Min(image.Height, (int)Math.Round(image.Height / 2.0 + (roi.YPosMM + roi.HeightMM) / image.PixelSizeY));
            if (x1 <= x0 || y1 <= y0)
                throw new ArgumentException(string.Format("ROI ({0}, {1}, {2} x {3} mm) lies outside the {4}x{5} image of {6}x{7} mm pixels",
                    roi.XPosMM, roi.YPosMM, roi.WidthMM, roi.HeightMM, image.Width, image.Height, image.PixelSizeX, image.PixelSizeY));
            return new BasicRoi(x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>Mean and sample standard deviation of the pixels in the rectangle.</summary>
        private static Tuple<double, double> Stats(IImage<float> image, BasicRoi r)
        {
            double sum = 0, sum2 = 0;
            for (int y = r.Y; y < r.Y + r.Height; y++)
                for (int x = r.X; x < r.X + r.Width; x++)
                {
                    double v = image.Data[y * image.Width + x];
                    sum += v;
                    sum2 += v * v;
                }
            int n = r.Width * r.Height;
            double mean = sum / n;
            return Tuple.Create(mean, n > 1 ? Math.Sqrt(Math.Max(0, (sum2 - n * mean * mean) / (n - 1))) : 0);
        }

        /// <summary>
        /// Mean profile across the edge in the rectangle: the column means when they vary more than
        /// the row means (an edge across x), else the row means.
        /// </summary>
        private static double[] EdgeProfile(IImage<float> image, BasicRoi r, out bool alongX)
        {
            var columns = new double[r.Width];
            var rows = new double[r.Height];
            for (int y = 0; y < r.Height; y++)
                for (int x = 0; x < r.Width; x++)
                {
                    double v = image.Data[(r.Y + y) * image.Width + r.X + x];
                    columns[x] += v / r.Height;
                    rows[y] += v / r.Width;
                }
            alongX = columns.Max() - columns.Min() >= rows.Max() - rows.Min();
            return alongX ? columns : rows;
        }

        /// <summary>The frequency where the curve first falls to the level (linear between samples), NaN when it does not.</summary>
        private static float Crossing(float[] mtf, float[] frequencies, float level)
        {
            for (int k = 1; k < mtf.Length; k++)
            {
                if (mtf[k] <= level)
                    return frequencies[k - 1] + (mtf[k - 1] - level) / (mtf[k - 1] - mtf[k]) * (frequencies[k] - frequencies[k - 1]);
            }
            return float.NaN;
        }

        /// <summary>
        /// Moves the ROI to the position of lowest cost (the nearest of equal ones) within half its
        /// size in each direction, when that lowers the cost by more than minGain(cost at the start).
        /// </summary>
        private static QualityCheck3DROI Search(IImage<float> image, QualityCheck3DROI roi, Func<BasicRoi, double> cost, Func<double, double> minGain)
        {
            var r = ToPixels(image, roi);
            double start = cost(r), best = start;
            int bestX = 0, bestY = 0;
            for (int dy = -r.Height / 2; dy <= r.Height / 2; dy++)
                for (int dx = -r.Width / 2; dx <= r.Width / 2; dx++)
                {
                    if (r.X + dx < 0 || r.Y + dy < 0 || r.X + dx + r.Width > image.Width || r.Y + dy + r.Height > image.Height)
                        continue;
                    double c = cost(new BasicRoi(r.X + dx, r.Y + dy, r.Width, r.Height));
                    if (c < best || c == best && Math.Abs(dx) + Math.Abs(dy) < Math.Abs(bestX) + Math.Abs(bestY))
                    {
                        best = c;
                        bestX = dx;
                        bestY = dy;
                    }
                }
            if (!(start - best > minGain(start)))
                return roi;
            return new QualityCheck3DROI(roi.XPosMM + bestX * image.PixelSizeX, roi.YPosMM + bestY * image.PixelSizeY, roi.WidthMM, roi.HeightMM);
        }
    }
}
