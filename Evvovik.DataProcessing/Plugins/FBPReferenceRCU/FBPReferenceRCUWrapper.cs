using System;
using System.Collections.Generic;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.Logging;
using Evvovik.DataProcessing.Tools.ProjectionMatrixStorage;

namespace Evvovik.DataProcessing.Plugins.FBPReferenceRCU
{
    /// <summary>
    /// Filtered back-projection (FDK) with the projection matrices of the geometry calibration
    /// (metadata ProjectionMatrixStore; projection i uses matrix i, views spread over a full
    /// turn). Each projection is cosine-weighted, ramp-filtered along its rows and back-projected
    /// with distance weighting into the volume; projections may be pushed from concurrent tasks.
    /// Projection values are line integrals, so the volume holds values per mm. In slice mode only
    /// the configured slice is reconstructed. Trace points (voxel indices) log each contribution.
    /// </summary>
    public class FBPReferenceRCUWrapper : IDisposable
    {
        private readonly ILogger _logger = new Logger("FBPReferenceRCUWrapper");
        private readonly List<int[]> _tracePoints = new List<int[]>();
        private Func<string, int, ProjectionMatrixStorage, ProjectionMatrixStorage> _getMetaData;
        private ProjectionMatrixStorage _matrices;
        private InterpolationMode _interpolation;
        private readonly int[] _volSize = new int[3];
        private readonly int[] _size = new int[3];
        private readonly int[] _offset = new int[3];
        private readonly double[] _voxel = new double[3];
        private readonly double[] _origin = new double[3];
        private double[] _center;
        private float[][] _slices;
        private object[] _locks;

        public FBPReferenceRCUWrapper()
        {
        }

        /// <summary>Creates the back projector with a first trace point (voxel indices).</summary>
        public FBPReferenceRCUWrapper(int x, int y, int z)
        {
            AddTracePoint(x, y, z);
        }

        public void AddTracePoint(int x, int y, int z)
        {
            _tracePoints.Add(new[] { x, y, z });
        }

        /// <summary>
        /// Allocates the (zeroed) volume or, in slice mode, the one slice. getMetaData reads the
        /// projection matrices at the first projection. False when a size is not positive.
        /// </summary>
        public bool Initialize(FBPReferenceRCUParameter parameter, Func<string, int, ProjectionMatrixStorage, ProjectionMatrixStorage> getMetaData)
        {
            var volSize = new[] { parameter.VolSizeX, parameter.VolSizeY, parameter.VolSizeZ };
            var voxel = new[] { parameter.VoxelSizeX, parameter.VoxelSizeY, parameter.VoxelSizeZ };
            for (int i = 0; i < 3; i++)
            {
                if (volSize[i] <= 0 || voxel[i] <= 0)
                    return false;
                _volSize[i] = _size[i] = volSize[i];
                _offset[i] = 0;
                _voxel[i] = voxel[i];
            }
            if (parameter.SliceMode)
            {
                // The slice axis: x for sagittal, y for coronal, z for axial slices.
                int axis = parameter.SliceOrientation == VolumeSliceOrientation.Sagittal ? 0 : parameter.SliceOrientation == VolumeSliceOrientation.Coronal ? 1 : 2;
                _size[axis] = 1;
                _offset[axis] = parameter.SliceNumber;
            }
            SetOrigin(parameter.Origin);
            _center = null;
            _interpolation = parameter.InterpolationMode;
            _getMetaData = getMetaData;
            _matrices = null;
            _slices = new float[_size[2]][];
            _locks = new object[_size[2]];
            for (int z = 0; z < _size[2]; z++)
            {
                _slices[z] = new float[_size[0] * _size[1]];
                _locks[z] = new object();
            }
            return true;
        }

        /// <summary>Centre of voxel (0, 0, 0) of the whole volume in mm.</summary>
        public void SetOrigin(double[] origin)
        {
            Array.Copy(origin, _origin, 3);
        }

        /// <summary>
        /// The rotation centre in mm; its distance from each focus weights the views. Without it
        /// the middle of the whole volume is taken.
        /// </summary>
        public void SetRotationCenter(double[] rotCenter)
        {
            _center = rotCenter;
        }

        /// <summary>Filters the float projection and adds it to the volume.</summary>
        public void PushProjection(IProjection projection)
        {
            var image = (IImage<float>)projection;
            var matrices = _matrices ?? (_matrices = _getMetaData(DeviceCalibrationFile.GeometryKey, -1, null));
            if (matrices == null)
                throw new InvalidOperationException("No projection matrices (ProjectionMatrixStore)");
            var p = Normalize(matrices.GetMatrix(projection.Index));
            int width = image.Width, height = image.Height;

            // Principal point, focal lengths in pixels and the focus distance of the rotation centre.
            double u0 = Dot(p, 0, 2), v0 = Dot(p, 1, 2);
            double fu = CrossNorm(p, 0), fv = CrossNorm(p, 1);
            double r = Depth(p, Center());
            double weight = Math.PI / matrices.NumMatrices * r * fu;
            var filtered = Filter(image.Data, width, height, u0, v0, fu, fv);

            for (int n = 0; n < _size[2]; n++)
            {
                // Concurrent projections start on different slices so that they rarely wait.
                int z = (n + projection.Index) % _size[2];
                var add = new float[_size[0] * _size[1]];
                for (int y = 0; y < _size[1]; y++)
                {
                    for (int x = 0; x < _size[0]; x++)
                    {
                        double u, v, w;
                        Project(p, x, y, z, out u, out v, out w);
                        add[y * _size[0] + x] = (float)(weight / (w * w) * Sample(filtered, width, height, u, v));
                    }
                }
                lock (_locks[z])
                {
                    var slice = _slices[z];
                    for (int i = 0; i < add.Length; i++)
                        slice[i] += add[i];
                    Trace(p, projection.Index, z, add);
                }
            }
        }

        /// <summary>Copies axial slice sliceNr (x by y) into data.</summary>
        public void GetAxialSlice(int sliceNr, float[] data)
        {
            Array.Copy(_slices[sliceNr], data, _size[0] * _size[1]);
        }

        /// <summary>Copies coronal slice sliceNr (x by z) into data.</summary>
        public void GetCoronalSlice(int sliceNr, float[] data)
        {
            for (int z = 0; z < _size[2]; z++)
                Array.Copy(_slices[z], sliceNr * _size[0], data, z * _size[0], _size[0]);
        }

        /// <summary>Copies sagittal slice sliceNr (y by z) into data.</summary>
        public void GetSagittalSlice(int sliceNr, float[] data)
        {
            for (int z = 0; z < _size[2]; z++)
                for (int y = 0; y < _size[1]; y++)
                    data[z * _size[1] + y] = _slices[z][y * _size[0] + sliceNr];
        }

        /// <summary>Frees axial slice sliceNr.</summary>
        public void ReleaseSlice(int sliceNr)
        {
            _slices[sliceNr] = null;
        }

        public void Dispose()
        {
            _slices = null;
            _matrices = null;
        }

        /// <summary>
        /// The matrix scaled so that its third row gives the depth in mm along the viewing
        /// direction, positive towards the volume.
        /// </summary>
        private double[,] Normalize(ProjectionMatrix matrix)
        {
            var p = new double[3, 4];
            double n = Math.Sqrt(matrix.At(2, 0) * matrix.At(2, 0) + matrix.At(2, 1) * matrix.At(2, 1) + matrix.At(2, 2) * matrix.At(2, 2));
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    p[r, c] = matrix.At(r, c) / n;
            if (Depth(p, Center()) < 0)
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 4; c++)
                        p[r, c] = -p[r, c];
            return p;
        }

        private double[] Center()
        {
            var center = _center;
            if (center != null)
                return center;
            var middle = new double[3];
            for (int i = 0; i < 3; i++)
                middle[i] = _origin[i] + (_volSize[i] - 1) / 2.0 * _voxel[i];
            return middle;
        }

        /// <summary>Cosine weighting and ramp (Ram-Lak) filter along each row.</summary>
        private static float[] Filter(float[] data, int width, int height, double u0, double v0, double fu, double fv)
        {
            var kernel = new double[width];
            kernel[0] = 0.25;
            for (int k = 1; k < width; k += 2)
                kernel[k] = -1.0 / (Math.PI * Math.PI * k * k);
            var filtered = new float[width * height];
            var row = new double[width];
            for (int v = 0; v < height; v++)
            {
                for (int u = 0; u < width; u++)
                {
                    double du = (u - u0) / fu, dv = (v - v0) / fv;
                    row[u] = data[v * width + u] / Math.Sqrt(1 + du * du + dv * dv);
                }
                for (int u = 0; u < width; u++)
                {
                    double sum = 0;
                    for (int k = 0; k < width; k++)
                        sum += row[k] * kernel[Math.Abs(u - k)];
                    filtered[v * width + u] = (float)sum;
                }
            }
            return filtered;
        }

        private double Sample(float[] image, int width, int height, double u, double v)
        {
            if (_interpolation == InterpolationMode.None)
            {
                int iu = (int)Math.Floor(u + 0.5), iv = (int)Math.Floor(v + 0.5);
                return iu < 0 || iv < 0 || iu >= width || iv >= height ? 0 : image[iv * width + iu];
            }
            if (u < 0 || v < 0 || u > width - 1 || v > height - 1)
                return 0;
            int u1 = Math.Min((int)u, width - 2), v1 = Math.Min((int)v, height - 2);
            double a = u - u1, b = v - v1;
            int i = v1 * width + u1;
            return (1 - b) * ((1 - a) * image[i] + a * image[i + 1]) + b * ((1 - a) * image[i + width] + a * image[i + width + 1]);
        }

        /// <summary>Detector position and depth of voxel (x, y, z) of the reconstructed grid.</summary>
        private void Project(double[,] p, int x, int y, int z, out double u, out double v, out double w)
        {
            double px = _origin[0] + (x + _offset[0]) * _voxel[0];
            double py = _origin[1] + (y + _offset[1]) * _voxel[1];
            double pz = _origin[2] + (z + _offset[2]) * _voxel[2];
            w = p[2, 0] * px + p[2, 1] * py + p[2, 2] * pz + p[2, 3];
            u = (p[0, 0] * px + p[0, 1] * py + p[0, 2] * pz + p[0, 3]) / w;
            v = (p[1, 0] * px + p[1, 1] * py + p[1, 2] * pz + p[1, 3]) / w;
        }

        private void Trace(double[,] p, int index, int z, float[] add)
        {
            foreach (var t in _tracePoints)
            {
                int x = t[0] - _offset[0], y = t[1] - _offset[1];
                if (t[2] - _offset[2] != z || x < 0 || y < 0 || x >= _size[0] || y >= _size[1])
                    continue;
                double u, v, w;
                Project(p, x, y, z, out u, out v, out w);
                _logger.Info("Trace point ({0},{1},{2}): projection {3} at detector ({4:F2}, {5:F2}) adds {6}, sum {7}",
                    t[0], t[1], t[2], index, u, v, add[y * _size[0] + x], _slices[z][y * _size[0] + x]);
            }
        }

        private static double Depth(double[,] p, double[] point)
        {
            return p[2, 0] * point[0] + p[2, 1] * point[1] + p[2, 2] * point[2] + p[2, 3];
        }

        /// <summary>Dot product of two rows of the 3x3 part.</summary>
        private static double Dot(double[,] p, int rowA, int rowB)
        {
            return p[rowA, 0] * p[rowB, 0] + p[rowA, 1] * p[rowB, 1] + p[rowA, 2] * p[rowB, 2];
        }

        /// <summary>Length of row x row 3 of the 3x3 part: the focal length in pixels along that row.</summary>
        private static double CrossNorm(double[,] p, int row)
        {
            double cx = p[row, 1] * p[2, 2] - p[row, 2] * p[2, 1];
            double cy = p[row, 2] * p[2, 0] - p[row, 0] * p[2, 2];
            double cz = p[row, 0] * p[2, 1] - p[row, 1] * p[2, 0];
            return Math.Sqrt(cx * cx + cy * cy + cz * cz);
        }
    }
}
