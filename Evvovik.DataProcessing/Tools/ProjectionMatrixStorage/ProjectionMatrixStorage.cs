using System;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Tools.ProjectionMatrixStorage
{
    /// <summary>
    /// The projection matrices of a geometry calibration, one per view in recording order. A
    /// matrix maps a point in mm to detector pixel coordinates, pixel (x, y) being centred at
    /// (x, y).
    /// </summary>
    public class ProjectionMatrixStorage
    {
        private readonly ProjectionMatrix[] _matrices;

        public ProjectionMatrixStorage(DeviceCalibrationFile geometryFile)
        {
            var values = geometryFile.GetValues();
            _matrices = new ProjectionMatrix[values.Length / 12];
            var matrix = new double[12];
            for (int i = 0; i < _matrices.Length; i++)
            {
                Array.Copy(values, i * 12, matrix, 0, 12);
                _matrices[i] = new ProjectionMatrix(matrix);
            }
            QualityFactor = geometryFile.Info.QualityFactor;
        }

        public int NumMatrices
        {
            get { return _matrices.Length; }
        }

        /// <summary>Quality of the geometry calibration (0 to 1).</summary>
        public double QualityFactor { get; private set; }

        /// <summary>The matrix of view i.</summary>
        public ProjectionMatrix GetMatrix(int i)
        {
            return _matrices[i];
        }
    }
}
