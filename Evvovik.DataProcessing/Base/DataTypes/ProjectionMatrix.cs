using System;

namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// A 3x4 projection matrix P = [M | p4] that maps homogeneous world points to sensor pixels.
    /// </summary>
    public class ProjectionMatrix
    {
        private readonly double[] _values;

        /// <summary>
        /// Creates the matrix from 12 values, row by row.
        /// </summary>
        public ProjectionMatrix(double[] values)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));
            if (values.Length != 12)
                throw new ArgumentException("A projection matrix needs 12 values (3 rows of 4)", nameof(values));
            _values = (double[])values.Clone();
        }

        /// <summary>
        /// Returns the element at the given row (0..2) and column (0..3).
        /// </summary>
        public double At(int row, int column)
        {
            if (row < 0 || row > 2)
                throw new ArgumentOutOfRangeException(nameof(row));
            if (column < 0 || column > 3)
                throw new ArgumentOutOfRangeException(nameof(column));
            return _values[row * 4 + column];
        }

        /// <summary>
        /// Returns the focus point (camera centre) C, the point with P * (C, 1) = 0, i.e.
        /// C = -M^-1 * p4.
        /// </summary>
        public Vector3D GetFocusPoint()
        {
            double a = At(0, 0), b = At(0, 1), c = At(0, 2);
            double d = At(1, 0), e = At(1, 1), f = At(1, 2);
            double g = At(2, 0), h = At(2, 1), i = At(2, 2);
            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (det == 0 || double.IsNaN(det))
                throw new InvalidOperationException("The projection matrix has no focus point (singular 3x3 part)");

            double r0 = -At(0, 3), r1 = -At(1, 3), r2 = -At(2, 3);
            // Cramer's rule for M * C = -p4.
            double x = (r0 * (e * i - f * h) - b * (r1 * i - f * r2) + c * (r1 * h - e * r2)) / det;
            double y = (a * (r1 * i - f * r2) - r0 * (d * i - f * g) + c * (d * r2 - r1 * g)) / det;
            double z = (a * (e * r2 - r1 * h) - b * (d * r2 - r1 * g) + r0 * (d * h - e * g)) / det;
            return new Vector3D(x, y, z);
        }
    }
}
