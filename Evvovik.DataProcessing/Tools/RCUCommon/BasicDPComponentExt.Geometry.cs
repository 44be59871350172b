using System;
using System.Threading;
using System.Threading.Tasks;
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Tools.RCUCommon
{
    public static partial class BasicDPComponentExt
    {
        /// <summary>
        /// Waits for the geometry calibration (metadata ProjectionMatrixStore: the file's bytes, a
        /// DeviceCalibrationFile or the storage itself; timeout in ms). A file is turned into its
        /// storage, which is stored back under the key for the later readers.
        /// </summary>
        public static async Task<ProjectionMatrixStorage.ProjectionMatrixStorage> GetProjectionMatrixStorageAsync(this BasicDPComponent component, CancellationToken token, int timeoutMs = Timeout.Infinite)
        {
            var value = await component.GlobalMetaData.GetMetaDataAsync<object>(DeviceCalibrationFile.GeometryKey, token, timeoutMs).ConfigureAwait(false);
            var storage = value as ProjectionMatrixStorage.ProjectionMatrixStorage;
            if (storage == null)
            {
                var file = value as DeviceCalibrationFile ?? DeviceCalibrationFile.ConvertFromByteArray((byte[])value, true);
                storage = new ProjectionMatrixStorage.ProjectionMatrixStorage(file);
                component.GlobalMetaData.SetMetaData(DeviceCalibrationFile.GeometryKey, storage);
            }
            return storage;
        }

        /// <summary>
        /// The rotation centre in mm: the point nearest (least squares) to the rays from each
        /// view's focus point through the middle of the radiated detector area (radWidth x height
        /// pixels); null without matrices or when the rays do not fix a point.
        /// </summary>
        public static double[] GetRotationCenter(this BasicDPComponent component, ProjectionMatrixStorage.ProjectionMatrixStorage storage, int radWidth, int height)
        {
            if (storage == null || storage.NumMatrices == 0)
                return null;
            var a = new double[3, 3];
            var b = new double[3];
            for (int i = 0; i < storage.NumMatrices; i++)
            {
                var matrix = storage.GetMatrix(i);
                var m = new double[3, 3];
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        m[r, c] = matrix.At(r, c);
                var focus = matrix.GetFocusPoint().ToArray();
                var d = Solve(m, new[] { (radWidth - 1) / 2.0, (height - 1) / 2.0, 1.0 });
                if (d == null)
                    return null;
                double norm = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
                // (I - d d^T) projects onto the plane normal to the ray.
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                    {
                        double p = (r == c ? 1 : 0) - d[r] * d[c] / (norm * norm);
                        a[r, c] += p;
                        b[r] += p * focus[c];
                    }
            }
            return Solve(a, b);
        }

        /// <summary>Solves a * x = b (3x3) by Cramer's rule; null when a is singular.</summary>
        private static double[] Solve(double[,] a, double[] b)
        {
            Func<double[,], double> det = m =>
                m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            double d = det(a);
            double scale = 0;
            foreach (var v in a)
                scale = Math.Max(scale, Math.Abs(v));
            if (Math.Abs(d) <= 1e-12 * scale * scale * scale)
                return null;
            var x = new double[3];
            for (int col = 0; col < 3; col++)
            {
                var m = (double[,])a.Clone();
                for (int r = 0; r < 3; r++)
                    m[r, col] = b[r];
                x[col] = det(m) / d;
            }
            return x;
        }
    }
}
