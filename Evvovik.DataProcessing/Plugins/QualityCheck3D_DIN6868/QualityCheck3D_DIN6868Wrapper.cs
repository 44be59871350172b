using System;
using System.Collections.Generic;
using System.Linq;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.DataTypes;

namespace QualityCheck3D_DIN6868.Interop
{
    /// <summary>
    /// The measuring code of the DIN 6868 quality check: edge distance, MTF, CNR and homogeneity on
    /// axial slices, and the drawing of ROIs and labels into images. ROIs are given in mm relative
    /// to the image centre (<see cref="RoiBaseClass"/>); a ROI becomes the pixel rectangle
    /// [XPosMM / PixelSizeX + Width / 2, (XPosMM + WidthMM) / PixelSizeX + Width / 2) (likewise in
    /// y), rounded and clipped to the image.
    /// </summary>
    public class QualityCheck3D_DIN6868Wrapper : IDisposable
    {
        /// <summary>
        /// Distance in pixels between the edge found in roi1 and the edge found in roi2, measured
        /// across the edges (along y for horizontal edges). An edge lies where the mean profile
        /// crosses half-way between its two ends. -1 when either ROI holds no edge.
        /// </summary>
        public float CalcEdgeDistance(IImage<float> slice, RoiBaseClass roi1, RoiBaseClass roi2, bool horizontalEdge)
        {
            double edge1 = EdgePosition(slice, roi1, horizontalEdge);
            double edge2 = EdgePosition(slice, roi2, horizontalEdge);
            if (double.IsNaN(edge1) || double.IsNaN(edge2))
            {
                return -1;
            }
            return (float)Math.Abs(edge1 - edge2);
        }

        /// <summary>
        /// MTF of the edge in each ROI (edge spread function along the ROI's longer side, its
        /// derivative, the magnitude of its zero-padded DFT normalised to 1 at frequency 0). The
        /// ROI with the higher MTF50 is the optimal one: its curve and frequencies (lp/mm, up to
        /// Nyquist) fill the lists, and its MTF10 and MTF50 are returned. False when neither ROI
        /// holds an edge; the values are then left unchanged.
        /// </summary>
        public bool CalcOptimalMTF(IImage<float> slice, RoiBaseClass roi1, RoiBaseClass roi2, List<float> mtfCurve, List<float> mtfFrequencies, ref float mtf10, ref float mtf50, bool renderROI)
        {
            float[] bestCurve = null, bestFrequencies = null;
            RoiBaseClass bestRoi = null;
            float best50 = -1;
            foreach (var roi in new[] { roi1, roi2 })
            {
                Rect rect;
                if (!PixelRect(slice, roi, out rect))
                {
                    continue;
                }
                bool alongY = rect.Height >= rect.Width;
                double[] esf = Profile(slice, rect, alongY);
                if (!EdgeFound(slice, rect, alongY, esf))
                {
                    continue;
                }
                float[] frequencies;
                float[] curve = Mtf(esf, alongY ? slice.PixelSizeY : slice.PixelSizeX, out frequencies);
                float value50 = Crossing(curve, frequencies, 0.5f);
                if (curve != null && value50 > best50)
                {
                    best50 = value50;
                    bestCurve = curve;
                    bestFrequencies = frequencies;
                    bestRoi = roi;
                }
            }
            if (bestCurve == null)
            {
                return false;
            }

            mtfCurve.Clear();
            mtfCurve.AddRange(bestCurve);
            mtfFrequencies.Clear();
            mtfFrequencies.AddRange(bestFrequencies);
            mtf50 = best50;
            mtf10 = Crossing(bestCurve, bestFrequencies, 0.1f);
            if (renderROI)
            {
                RenderROIToImage(slice, bestRoi);
            }
            return true;
        }

        /// <summary>
        /// Contrast-to-noise ratio between two ROIs: |mean1 - mean2| / sqrt((var1 + var2) / 2).
        /// Each ROI may move by up to half its size; the positions that give the largest contrast
        /// are taken (the ROIs are moved there) and that contrast is the optimal contrast. NaN when
        /// a ROI lies outside the slice.
        /// </summary>
        public float CalcOptimalCNR(IImage<float> slice, RoiBaseClass roi1, RoiBaseClass roi2, ref float optimalContrast, bool renderROI)
        {
            var sums = new IntegralImage(slice);
            Placement low1, high1, low2, high2;
            if (!Extremes(slice, sums, roi1, out low1, out high1) || !Extremes(slice, sums, roi2, out low2, out high2))
            {
                return float.NaN;
            }

            Placement p1 = high1, p2 = low2;
            if (high2.Mean - low1.Mean > high1.Mean - low2.Mean)
            {
                p1 = low1;
                p2 = high2;
            }
            optimalContrast = (float)Math.Abs(p1.Mean - p2.Mean);
            roi1.XPosMM += p1.Dx * slice.PixelSizeX;
            roi1.YPosMM += p1.Dy * slice.PixelSizeY;
            roi2.XPosMM += p2.Dx * slice.PixelSizeX;
            roi2.YPosMM += p2.Dy * slice.PixelSizeY;
            if (renderROI)
            {
                RenderROIToImage(slice, roi1);
                RenderROIToImage(slice, roi2);
            }
            return (float)(optimalContrast / Math.Sqrt((p1.Variance + p2.Variance) / 2));
        }

        /// <summary>
        /// The optimal contrast divided by the largest deviation of an outer ROI's mean from the
        /// centre ROI's mean: how many times the contrast exceeds the inhomogeneity. NaN when a ROI
        /// lies outside the slice.
        /// </summary>
        public float CalcHomogeneity(IImage<float> slice, RoiBaseClass center, RoiBaseClass up, RoiBaseClass down, RoiBaseClass left, RoiBaseClass right, float optimalContrast)
        {
            var sums = new IntegralImage(slice);
            Rect rect;
            if (!PixelRect(slice, center, out rect))
            {
                return float.NaN;
            }
            double centerMean = sums.Mean(rect);
            double deviation = 0;
            foreach (var roi in new[] { up, down, left, right })
            {
                if (!PixelRect(slice, roi, out rect))
                {
                    return float.NaN;
                }
                deviation = Math.Max(deviation, Math.Abs(sums.Mean(rect) - centerMean));
            }
            return (float)(optimalContrast / deviation);
        }

        /// <summary>
        /// Draws the outline of the ROI into the image with the image's highest value.
        /// </summary>
        public void RenderROIToImage<T>(IImage<T> image, RoiBaseClass roi)
        {
            Rect rect;
            if (!PixelRect(image, roi, out rect))
            {
                return;
            }
            T value = Brightest(image);
            for (int x = rect.X0; x < rect.X1; x++)
            {
                image.Data[rect.Y0 * image.Width + x] = value;
                image.Data[(rect.Y1 - 1) * image.Width + x] = value;
            }
            for (int y = rect.Y0; y < rect.Y1; y++)
            {
                image.Data[y * image.Width + rect.X0] = value;
                image.Data[y * image.Width + rect.X1 - 1] = value;
            }
        }

        /// <summary>
        /// Writes the text into the image with the image's highest value, its top left corner at
        /// pixel (x, y), in a 5x7 pixel font (letters, digits and . - : =; letters in capitals,
        /// other characters as blanks), clipped at the image border.
        /// </summary>
        public void RenderTextToImage<T>(IImage<T> image, string text, int x, int y)
        {
            T value = Brightest(image);
            foreach (char c in text.ToUpperInvariant())
            {
                string glyph;
                if (Glyphs.Value.TryGetValue(c, out glyph))
                {
                    for (int row = 0; row < 7; row++)
                    {
                        int bits = Convert.ToInt32(glyph.Substring(row * 2, 2), 16);
                        for (int col = 0; col < 5; col++)
                        {
                            int px = x + col, py = y + row;
                            if ((bits & (0x10 >> col)) != 0 && px >= 0 && px < image.Width && py >= 0 && py < image.Height)
                            {
                                image.Data[py * image.Width + px] = value;
                            }
                        }
                    }
                }
                x += 6;
            }
        }

        /// <summary>
        /// The image resampled to width x height by area averaging, as a projection with the
        /// source's index, total and bit depth and correspondingly larger or smaller pixels.
        /// </summary>
        public IImage<float> ResizeImg(IImage<float> image, int width, int height)
        {
            double[] pixels = Resample(image.Data.Select(v => (double)v).ToArray(), image.Width, image.Height, width, height);
            return Resized(image, new BasicProjectionImage<float>(width, height, pixels.Select(v => (float)v).ToArray()));
        }

        /// <inheritdoc cref="ResizeImg(IImage{float}, int, int)"/>
        public IImage<ushort> ResizeImg(IImage<ushort> image, int width, int height)
        {
            double[] pixels = Resample(image.Data.Select(v => (double)v).ToArray(), image.Width, image.Height, width, height);
            return Resized(image, new BasicProjectionImage<ushort>(width, height, pixels.Select(v => (ushort)Math.Round(v)).ToArray()));
        }

        public void Dispose()
        {
        }

        #region helpers
        /// <summary>A pixel rectangle [X0, X1) x [Y0, Y1).</summary>
        private struct Rect
        {
            public int X0, Y0, X1, Y1;
            public int Width { get { return X1 - X0; } }
            public int Height { get { return Y1 - Y0; } }
        }

        /// <summary>A ROI moved by (Dx, Dy) pixels, with the mean and variance found there.</summary>
        private struct Placement
        {
            public int Dx, Dy;
            public double Mean, Variance;
        }

        /// <summary>Sums of values and squared values over rectangles in constant time.</summary>
        private class IntegralImage
        {
            private readonly int _stride;
            private readonly double[] _sum, _sumSq;

            public IntegralImage(IImage<float> image)
            {
                _stride = image.Width + 1;
                _sum = new double[_stride * (image.Height + 1)];
                _sumSq = new double[_sum.Length];
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                    {
                        double v = image.Data[y * image.Width + x];
                        int i = (y + 1) * _stride + x + 1;
                        _sum[i] = v + _sum[i - 1] + _sum[i - _stride] - _sum[i - _stride - 1];
                        _sumSq[i] = v * v + _sumSq[i - 1] + _sumSq[i - _stride] - _sumSq[i - _stride - 1];
                    }
                }
            }

            public double Mean(Rect r)
            {
                return Total(_sum, r) / (r.Width * r.Height);
            }

            public double Variance(Rect r)
            {
                double mean = Mean(r);
                return Math.Max(0, Total(_sumSq, r) / (r.Width * r.Height) - mean * mean);
            }

            private double Total(double[] s, Rect r)
            {
                return s[r.Y1 * _stride + r.X1] - s[r.Y0 * _stride + r.X1] - s[r.Y1 * _stride + r.X0] + s[r.Y0 * _stride + r.X0];
            }
        }

        private static bool PixelRect(IGenericImage image, RoiBaseClass roi, out Rect rect)
        {
            rect.X0 = Math.Max(0, ToPixel(roi.XPosMM, image.PixelSizeX, image.Width));
            rect.Y0 = Math.Max(0, ToPixel(roi.YPosMM, image.PixelSizeY, image.Height));
            rect.X1 = Math.Min(image.Width, Math.Max(rect.X0 + 1, ToPixel(roi.XPosMM + roi.WidthMM, image.PixelSizeX, image.Width)));
            rect.Y1 = Math.Min(image.Height, Math.Max(rect.Y0 + 1, ToPixel(roi.YPosMM + roi.HeightMM, image.PixelSizeY, image.Height)));
            return rect.X1 > rect.X0 && rect.Y1 > rect.Y0;
        }

        private static int ToPixel(double mm, float pixelSize, int size)
        {
            return (int)Math.Floor(mm / pixelSize + size / 2.0 + 0.5);
        }

        /// <summary>The pixels of line i of the rectangle: row Y0 + i when alongY, else column X0 + i.</summary>
        private static IEnumerable<float> Line(IImage<float> image, Rect r, bool alongY, int i)
        {
            if (alongY)
            {
                return Enumerable.Range(r.X0, r.Width).Select(x => image.Data[(r.Y0 + i) * image.Width + x]);
            }
            return Enumerable.Range(r.Y0, r.Height).Select(y => image.Data[y * image.Width + r.X0 + i]);
        }

        /// <summary>Mean of each line of the rectangle, the profile along y (alongY) or along x.</summary>
        private static double[] Profile(IImage<float> image, Rect r, bool alongY)
        {
            return Enumerable.Range(0, alongY ? r.Height : r.Width).Select(i => Line(image, r, alongY, i).Average(v => (double)v)).ToArray();
        }

        /// <summary>
        /// True when the profile's ends (two lines each) differ by more than three times the pixel
        /// noise of those lines.
        /// </summary>
        private static bool EdgeFound(IImage<float> image, Rect r, bool alongY, double[] profile)
        {
            int n = profile.Length;
            if (n < 4)
            {
                return false;
            }
            double start = (profile[0] + profile[1]) / 2, end = (profile[n - 1] + profile[n - 2]) / 2;
            var residuals = new[] { 0, 1 }.SelectMany(i => Line(image, r, alongY, i).Select(v => v - start))
                .Concat(new[] { n - 2, n - 1 }.SelectMany(i => Line(image, r, alongY, i).Select(v => v - end)))
                .ToArray();
            double noise = Math.Sqrt(residuals.Average(v => v * v));
            return Math.Abs(end - start) > 3 * noise;
        }

        /// <summary>
        /// Position in pixels (in the slice) where the ROI's profile crosses half-way between its
        /// ends, interpolated between line centres; NaN when the ROI holds no edge.
        /// </summary>
        private static double EdgePosition(IImage<float> image, RoiBaseClass roi, bool alongY)
        {
            Rect r;
            if (!PixelRect(image, roi, out r))
            {
                return double.NaN;
            }
            double[] p = Profile(image, r, alongY);
            if (!EdgeFound(image, r, alongY, p))
            {
                return double.NaN;
            }
            int n = p.Length;
            double level = ((p[0] + p[1]) / 2 + (p[n - 1] + p[n - 2]) / 2) / 2;
            for (int i = 0; i + 1 < n; i++)
            {
                if ((p[i] - level) * (p[i + 1] - level) <= 0 && p[i] != p[i + 1])
                {
                    return (alongY ? r.Y0 : r.X0) + i + 0.5 + (level - p[i]) / (p[i + 1] - p[i]);
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// MTF of an edge spread function sampled at pixelSize mm: the line spread function (first
        /// differences, signed to sum positive) zero-padded to at least 64 and 4 times its length
        /// (a power of 2), its DFT magnitude over the DFT at 0, for 0 .. Nyquist.
        /// </summary>
        private static float[] Mtf(double[] esf, float pixelSize, out float[] frequencies)
        {
            double[] lsf = Enumerable.Range(0, esf.Length - 1).Select(i => esf[i + 1] - esf[i]).ToArray();
            double dc = lsf.Sum();
            int n = 64;
            while (n < 4 * lsf.Length)
            {
                n *= 2;
            }
            var curve = new float[n / 2 + 1];
            frequencies = new float[curve.Length];
            for (int k = 0; k < curve.Length; k++)
            {
                double re = 0, im = 0;
                for (int i = 0; i < lsf.Length; i++)
                {
                    re += lsf[i] * Math.Cos(2 * Math.PI * k * i / n);
                    im -= lsf[i] * Math.Sin(2 * Math.PI * k * i / n);
                }
                curve[k] = (float)(Math.Sqrt(re * re + im * im) / Math.Abs(dc));
                frequencies[k] = (float)(k / (n * (double)pixelSize));
            }
            return curve;
        }

        /// <summary>
        /// The frequency where the curve first falls below the level (linear interpolation), or
        /// the highest frequency when it never does.
        /// </summary>
        private static float Crossing(float[] curve, float[] frequencies, float level)
        {
            for (int k = 1; k < curve.Length; k++)
            {
                if (curve[k] < level)
                {
                    return frequencies[k - 1] + (curve[k - 1] - level) / (curve[k - 1] - curve[k]) * (frequencies[k] - frequencies[k - 1]);
                }
            }
            return frequencies[frequencies.Length - 1];
        }

        /// <summary>
        /// The placements of the ROI, moved by up to half its size within the slice, with the
        /// lowest and the highest mean.
        /// </summary>
        private static bool Extremes(IImage<float> slice, IntegralImage sums, RoiBaseClass roi, out Placement low, out Placement high)
        {
            low = high = default(Placement);
            Rect r;
            if (!PixelRect(slice, roi, out r))
            {
                return false;
            }
            bool found = false;
            for (int dy = -r.Height / 2; dy <= r.Height / 2; dy++)
            {
                for (int dx = -r.Width / 2; dx <= r.Width / 2; dx++)
                {
                    var moved = new Rect { X0 = r.X0 + dx, Y0 = r.Y0 + dy, X1 = r.X1 + dx, Y1 = r.Y1 + dy };
                    if (moved.X0 < 0 || moved.Y0 < 0 || moved.X1 > slice.Width || moved.Y1 > slice.Height)
                    {
                        continue;
                    }
                    var p = new Placement { Dx = dx, Dy = dy, Mean = sums.Mean(moved), Variance = sums.Variance(moved) };
                    if (!found || p.Mean < low.Mean)
                    {
                        low = p;
                    }
                    if (!found || p.Mean > high.Mean)
                    {
                        high = p;
                    }
                    found = true;
                }
            }
            return found;
        }

        private static T Brightest<T>(IImage<T> image)
        {
            return image.Data.Length == 0 ? default(T) : image.Data.Max();
        }

        /// <summary>Area-weighted resampling of a row-major image, separable in x and y.</summary>
        private static double[] Resample(double[] source, int width, int height, int newWidth, int newHeight)
        {
            double[][] wx = Weights(width, newWidth), wy = Weights(height, newHeight);
            var rows = new double[height * newWidth];
            for (int y = 0; y < height; y++)
                for (int u = 0; u < newWidth; u++)
                    for (int x = 0; x < width; x++)
                        rows[y * newWidth + u] += wx[u][x] * source[y * width + x];
            var result = new double[newWidth * newHeight];
            for (int v = 0; v < newHeight; v++)
                for (int y = 0; y < height; y++)
                    if (wy[v][y] != 0)
                        for (int u = 0; u < newWidth; u++)
                            result[v * newWidth + u] += wy[v][y] * rows[y * newWidth + u];
            return result;
        }

        /// <summary>
        /// weights[d][s]: the share of source pixel s in destination pixel d, the overlap of
        /// [s, s + 1) with the destination pixel's span in source pixels, over that span.
        /// </summary>
        private static double[][] Weights(int size, int newSize)
        {
            double scale = (double)size / newSize;
            var weights = new double[newSize][];
            for (int d = 0; d < newSize; d++)
            {
                weights[d] = new double[size];
                double from = d * scale, to = (d + 1) * scale;
                for (int s = (int)Math.Floor(from); s < Math.Min(size, (int)Math.Ceiling(to)); s++)
                {
                    weights[d][s] = (Math.Min(to, s + 1) - Math.Max(from, s)) / scale;
                }
            }
            return weights;
        }

        private static IImage<T> Resized<T>(IImage<T> source, BasicProjectionImage<T> target)
        {
            target.Index = source.Index;
            target.Total = source.Total;
            target.BitDepth = source.BitDepth;
            target.PixelSizeX = source.PixelSizeX * source.Width / target.Width;
            target.PixelSizeY = source.PixelSizeY * source.Height / target.Height;
            return target;
        }

        /// <summary>5x7 glyphs: the character, then 7 rows as two hex digits each (bit 4 is the left column).</summary>
        private static readonly Lazy<Dictionary<char, string>> Glyphs = new Lazy<Dictionary<char, string>>(() => (
            "A0E11111F111111 B1E11111E11111E C0E11101010110E D1E11111111111E E1F10101E10101F F1F10101E101010 " +
            "G0E11101711110F H1111111F111111 I0E04040404040E J0702020202120C K11121418141211 L1010101010101F " +
            "M111B1515111111 N11111915131111 O0E11111111110E P1E11111E101010 Q0E11111115120D R1E11111E141211 " +
            "S0F10100E01011E T1F040404040404 U1111111111110E V11111111110A04 W1111111515150A X11110A040A1111 " +
            "Y11110A04040404 Z1F01020408101F 00E11131519110E 1040C040404040E 20E11010204081F 31F02040201110E " +
            "402060A121F0202 51F101E0101110E 60608101E11110E 71F010204080808 80E11110E11110E 90E11110F01020C " +
            ".00000000000C0C -0000001F000000 :000C0C000C0C00 =00001F001F0000")
            .Split(' ').ToDictionary(g => g[0], g => g.Substring(1)));
        #endregion
    }

    /// <summary>
    /// Finding the kernel insert of the DIN phantom in an axial slice.
    /// </summary>
    public static class DinKernelDetection
    {
        /// <summary>
        /// The bounding box in pixels of the phantom's kernel insert, or null when none is found.
        /// The phantom is what lies above the Otsu threshold of the slice; its interior (3 mm in
        /// from the rim) splits by a second Otsu threshold into body and insert. The body is the
        /// class most of the interior's rim belongs to. The classes must differ by more than four
        /// times the larger class's standard deviation, and the largest connected region of the
        /// insert class must cover at least 5 x 5 mm.
        /// </summary>
        public static IRoi DetectDinKernelRoi(this IImage<float> image)
        {
            if (image == null)
            {
                return null;
            }
            int w = image.Width, h = image.Height;
            float[] d = image.Data;
            var all = Enumerable.Range(0, d.Length).ToArray();
            double phantomThreshold = Otsu(d, all);
            bool[] interior = d.Select(v => v > phantomThreshold).ToArray();
            int erosion = (int)Math.Ceiling(3.0 / Math.Min(image.PixelSizeX, image.PixelSizeY));
            for (int k = 0; k < erosion; k++)
            {
                interior = Erode(interior, w, h);
            }
            int[] inside = all.Where(i => interior[i]).ToArray();
            if (inside.Length == 0)
            {
                return null;
            }

            double threshold = Otsu(d, inside);
            var low = inside.Where(i => d[i] <= threshold).Select(i => (double)d[i]).ToArray();
            var high = inside.Where(i => d[i] > threshold).Select(i => (double)d[i]).ToArray();
            if (low.Length == 0 || high.Length == 0 || high.Average() - low.Average() <= 4 * Math.Max(StdDev(low), StdDev(high)))
            {
                return null;
            }

            bool[] rimOfInterior = Erode(interior, w, h).Select((core, i) => interior[i] && !core).ToArray();
            int rimHigh = inside.Count(i => rimOfInterior[i] && d[i] > threshold);
            bool bodyIsHigh = 2 * rimHigh > rimOfInterior.Count(r => r);
            bool[] kernel = all.Select(i => interior[i] && (d[i] > threshold) != bodyIsHigh).ToArray();

            IRoi best = null;
            int bestArea = 0;
            var seen = new bool[d.Length];
            foreach (int start in all.Where(i => kernel[i]))
            {
                if (seen[start])
                {
                    continue;
                }
                int area = 0, x0 = w, y0 = h, x1 = -1, y1 = -1;
                var stack = new Stack<int>();
                stack.Push(start);
                seen[start] = true;
                while (stack.Count > 0)
                {
                    int i = stack.Pop(), x = i % w, y = i / w;
                    area++;
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                    y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                    foreach (int n in new[] { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 })
                    {
                        if (n >= 0 && kernel[n] && !seen[n])
                        {
                            seen[n] = true;
                            stack.Push(n);
                        }
                    }
                }
                if (area > bestArea)
                {
                    bestArea = area;
                    best = new BasicRoi(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
                }
            }
            double minArea = 25.0 / (image.PixelSizeX * image.PixelSizeY);
            return bestArea >= minArea ? best : null;
        }

        /// <summary>Otsu threshold of the given pixels over 256 bins between their extremes.</summary>
        private static double Otsu(float[] data, int[] pixels)
        {
            double min = pixels.Min(i => data[i]), max = pixels.Max(i => data[i]);
            if (max <= min)
            {
                return min;
            }
            var histogram = new double[256];
            foreach (int i in pixels)
            {
                histogram[Math.Min(255, (int)((data[i] - min) / (max - min) * 256))]++;
            }
            double total = pixels.Length, sumAll = Enumerable.Range(0, 256).Sum(b => b * histogram[b]);
            double countLow = 0, sumLow = 0, bestVariance = -1;
            int bestBin = 0;
            for (int b = 0; b < 255; b++)
            {
                countLow += histogram[b];
                sumLow += b * histogram[b];
                double countHigh = total - countLow;
                if (countLow == 0 || countHigh == 0)
                {
                    continue;
                }
                double meanDifference = sumLow / countLow - (sumAll - sumLow) / countHigh;
                double variance = countLow * countHigh * meanDifference * meanDifference;
                if (variance > bestVariance)
                {
                    bestVariance = variance;
                    bestBin = b;
                }
            }
            return min + (bestBin + 1) * (max - min) / 256;
        }

        private static bool[] Erode(bool[] mask, int w, int h)
        {
            return mask.Select((m, i) => m && i % w > 0 && i % w < w - 1 && i / w > 0 && i / w < h - 1
                && mask[i - 1] && mask[i + 1] && mask[i - w] && mask[i + w]).ToArray();
        }

        private static double StdDev(double[] values)
        {
            double mean = values.Average();
            return Math.Sqrt(values.Average(v => (v - mean) * (v - mean)));
        }
    }
}
