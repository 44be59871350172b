using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Plugins.GapCorrector
{
    /// <summary>
    /// Fills the gap rows of AJAT frames in place. Each pixel of a gap row gets the value at its
    /// own position of a local polynomial (in row and column offset, total order up to the given
    /// one) fitted by least squares to the pixels of the rows around the gap (up to
    /// kernelHalfHeight rows above and below it) and of the columns within kernelHalfWidth.
    /// Rows of any gap and rows outside the frame are not used for the fit.
    /// </summary>
    public class GapCorrectorWrapper : IDisposable
    {
        private int _halfHeight;
        private int _halfWidth;
        private int _order;
        private int[] _gapPairs;
        private HashSet<int> _gapRows;

        /// <summary>
        /// The fit depends only on the geometry, so the pixel weights are kept per gap row and
        /// window: key (row, first column offset, last column offset, frame height).
        /// </summary>
        private readonly ConcurrentDictionary<(int, int, int, int), Weight[]> _weights =
            new ConcurrentDictionary<(int, int, int, int), Weight[]>();

        private struct Weight
        {
            public int Dy;
            public int Dx;
            public double W;
        }

        /// <summary>
        /// Sets the kernel and the gaps, given as (start row, row count) pairs.
        /// </summary>
        public void Initialize(int kernelHalfHeight, int kernelHalfWidth, int polynomialOrder, int[] gapPairs)
        {
            if (gapPairs == null || gapPairs.Length % 2 != 0)
                throw new ArgumentException("Gaps must be given as (start, count) pairs", nameof(gapPairs));
            _halfHeight = kernelHalfHeight;
            _halfWidth = kernelHalfWidth;
            _order = polynomialOrder;
            _gapPairs = (int[])gapPairs.Clone();
            _gapRows = new HashSet<int>();
            for (var i = 0; i < _gapPairs.Length; i += 2)
                for (var row = _gapPairs[i]; row < _gapPairs[i] + _gapPairs[i + 1]; row++)
                    _gapRows.Add(row);
            _weights.Clear();
        }

        /// <summary>Fills the gap rows of a 16-bit frame (rounded, clipped to 0..65535).</summary>
        public bool ProcessImage(IAjatFrame<ushort> frame)
        {
            return frame != null && Process(frame.Data, frame.Width, frame.Height,
                v => (ushort)Math.Max(0d, Math.Min(ushort.MaxValue, Math.Round(v))), v => v);
        }

        /// <summary>Fills the gap rows of a float frame.</summary>
        public bool ProcessImage(IAjatFrame<float> frame)
        {
            return frame != null && Process(frame.Data, frame.Width, frame.Height, v => (float)v, v => v);
        }

        private bool Process<T>(T[] data, int width, int height, Func<double, T> fromDouble, Func<T, double> toDouble)
        {
            if (_gapPairs == null || data == null || data.Length < width * height)
                return false;
            var filled = new List<(int, T)>();
            for (var g = 0; g < _gapPairs.Length; g += 2)
            {
                for (var row = _gapPairs[g]; row < _gapPairs[g] + _gapPairs[g + 1] && row < height; row++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var dxMin = -Math.Min(_halfWidth, x);
                        var dxMax = Math.Min(_halfWidth, width - 1 - x);
                        var weights = _weights.GetOrAdd((row, dxMin, dxMax, height), key => Fit(_gapPairs[g], _gapPairs[g + 1], key));
                        if (weights == null)
                            return false;
                        var value = 0d;
                        foreach (var w in weights)
                            value += w.W * toDouble(data[(row + w.Dy) * width + x + w.Dx]);
                        filled.Add((row * width + x, fromDouble(value)));
                    }
                }
            }
            // Written after all fits so that a fit never reads a pixel filled in this pass.
            foreach (var (index, value) in filled)
                data[index] = value;
            return true;
        }

        /// <summary>
        /// The weights w with fill value = sum w * pixel: the constant term of the least-squares
        /// polynomial centred on the target pixel, w = A (A^T A)^-1 e0. Null when the samples do
        /// not determine the polynomial.
        /// </summary>
        private Weight[] Fit(int gapStart, int gapCount, (int Row, int DxMin, int DxMax, int Height) key)
        {
            var samples = new List<Weight>();
            for (var y = gapStart - _halfHeight; y < gapStart + gapCount + _halfHeight; y++)
            {
                if (y < 0 || y >= key.Height || _gapRows.Contains(y))
                    continue;
                for (var dx = key.DxMin; dx <= key.DxMax; dx++)
                    samples.Add(new Weight { Dy = y - key.Row, Dx = dx });
            }
            var rows = new HashSet<int>();
            samples.ForEach(s => rows.Add(s.Dy));
            var maxY = Math.Min(_order, rows.Count - 1);
            var maxX = Math.Min(_order, key.DxMax - key.DxMin);
            var terms = new List<(int, int)>();
            for (var i = 0; i <= maxY; i++)
                for (var j = 0; j <= maxX && i + j <= _order; j++)
                    terms.Add((i, j));
            if (maxY < 0 || samples.Count < terms.Count)
                return null;

            var n = terms.Count;
            var a = new double[samples.Count, n];
            for (var s = 0; s < samples.Count; s++)
                for (var t = 0; t < n; t++)
                    a[s, t] = Math.Pow(samples[s].Dy, terms[t].Item1) * Math.Pow(samples[s].Dx, terms[t].Item2);
            // Normal equations (A^T A) c = e0, solved by Gauss-Jordan elimination with pivoting.
            var m = new double[n, n + 1];
            for (var r = 0; r < n; r++)
            {
                for (var c = 0; c < n; c++)
                    for (var s = 0; s < samples.Count; s++)
                        m[r, c] += a[s, r] * a[s, c];
                m[r, n] = r == 0 ? 1d : 0d;
            }
            for (var col = 0; col < n; col++)
            {
                var pivot = col;
                for (var r = col + 1; r < n; r++)
                    if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col]))
                        pivot = r;
                if (Math.Abs(m[pivot, col]) < 1e-12)
                    return null;
                for (var c = 0; c <= n; c++)
                {
                    var tmp = m[col, c];
                    m[col, c] = m[pivot, c];
                    m[pivot, c] = tmp;
                }
                for (var r = 0; r < n; r++)
                {
                    if (r == col)
                        continue;
                    var f = m[r, col] / m[col, col];
                    for (var c = col; c <= n; c++)
                        m[r, c] -= f * m[col, c];
                }
            }
            var weights = samples.ToArray();
            for (var s = 0; s < weights.Length; s++)
                for (var t = 0; t < n; t++)
                    weights[s].W += a[s, t] * m[t, n] / m[t, t];
            return weights;
        }

        public void Dispose()
        {
            _weights.Clear();
        }
    }
}
