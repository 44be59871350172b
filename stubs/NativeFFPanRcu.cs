// Stand-in for the native pan reconstruction engine that FFPanRCUWrapper drives. It keeps what
// the wrapper gives it (raw image size, frame rate, projection matrices, sensor points, autofocus
// grids and meshes, pre-calculation buffers, focal points) and answers from that; it
// reconstructs no image.
using System;
using System.Collections.Generic;
using Evvovik.DataProcessing.Tools.Logging;

namespace Evvovik.DataProcessing.Tools.FFPanCommonWrapper
{
    internal sealed class NativeFFPanRcu : IDisposable
    {
        private readonly Logger _logger = new Logger("NativeFFPanRcu");
        private readonly int _rawImageHeight;
        private readonly List<double[]> _projectionMatrices = new List<double[]>();
        private readonly List<float[]> _sensorPoints = new List<float[]>();
        private Grid _localGrid = new Grid(0);
        private Grid _globalGrid = new Grid(0);
        private float[] _mesh;
        private float[] _layerImages;
        private float[] _angleImages;

        public NativeFFPanRcu(int rawImageWidth, int rawImageHeight, int sensorFrameRate)
        {
            _rawImageHeight = rawImageHeight;
            _logger.Debug("engine created for raw images of {0} x {1} px at {2} frames/s", rawImageWidth, rawImageHeight, sensorFrameRate);
        }

        public void ResizeProjectionMatrixAmount(int count)
        {
            Resize(_projectionMatrices, count);
        }

        public void SetProjectionMatrix(double m00, double m01, double m02, double m03,
                                        double m10, double m11, double m12, double m13,
                                        double m20, double m21, double m22, double m23, int index)
        {
            _projectionMatrices[index] = new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23 };
        }

        public void ResizeSensorPointsAmount(int count)
        {
            Resize(_sensorPoints, count);
        }

        public void SetSensorPoint(float x, float y, float z, int index)
        {
            _sensorPoints[index] = new[] { x, y, z };
        }

        public void InitLocalAutofocusModifications(int size, int gridSizeX, int gridSizeY)
        {
            _localGrid = new Grid(size);
            _logger.Debug("local autofocus grid {0} x {1}, {2} nodes", gridSizeX, gridSizeY, size);
        }

        public void SetLocalAutofocusModification(float relX, float relY, float beamShiftValue, int index)
        {
            _localGrid.Set(relX, relY, beamShiftValue, index);
        }

        public void InitGlobalAutofocusModifications(int size, int gridSizeX, int gridSizeY)
        {
            _globalGrid = new Grid(size);
            _logger.Debug("global autofocus grid {0} x {1}, {2} nodes", gridSizeX, gridSizeY, size);
        }

        public void SetGlobalAutofocusModification(float relX, float relY, float beamShiftValue, int index)
        {
            _globalGrid.Set(relX, relY, beamShiftValue, index);
        }

        /// <summary>The mesh of a canceled autofocus: the global grid's nodes without beam shift.</summary>
        public void CreateReferenceMeshForCanceledAutofocus()
        {
            _mesh = new float[_globalGrid.Shift.Length];
            _logger.Debug("reference mesh: {0} nodes, beam shifts [{1}]", _mesh.Length, string.Join(", ", _mesh));
        }

        /// <summary>The mesh of the initial global autofocus: the global grid's beam shifts.</summary>
        public void CreateFinalMeshForInitialGlobalAutofocus()
        {
            _mesh = (float[])_globalGrid.Shift.Clone();
            _logger.Debug("final mesh: {0} nodes, beam shifts [{1}]", _mesh.Length, string.Join(", ", _mesh));
        }

        /// <summary>One pan column per projection (raw image).</summary>
        public int GetPanImageWidth()
        {
            return _projectionMatrices.Count;
        }

        /// <summary>The pan image is as high as the raw images.</summary>
        public int GetPanImageHeight()
        {
            return _rawImageHeight;
        }

        public bool AllocateMemoryForPreCalcLayerImages(int width, int height, int numberOfImages)
        {
            _layerImages = Allocate("layer", width, height, numberOfImages);
            return _layerImages != null;
        }

        public bool AllocateMemoryForPreCalcAngleImages(int width, int height, int numberOfImages)
        {
            _angleImages = Allocate("angle", width, height, numberOfImages);
            return _angleImages != null;
        }

        public void InitalizeInnerAndOuterFocalPoints(float minLayerValue, float maxLayerValue)
        {
            _logger.Debug("inner focal point at layer {0}, outer focal point at layer {1}", minLayerValue, maxLayerValue);
        }

        public void Dispose()
        {
            _layerImages = null;
            _angleImages = null;
            _mesh = null;
            _logger.Debug("engine released");
        }

        private float[] Allocate(string kind, int width, int height, int numberOfImages)
        {
            long count = (long)width * height * numberOfImages;
            float[] images = null;
            if (width > 0 && height > 0 && numberOfImages > 0 && count <= int.MaxValue)
            {
                try
                {
                    images = new float[count];
                }
                catch (OutOfMemoryException)
                {
                }
            }
            _logger.Debug("{0} pre-calculation: {1} images of {2} x {3} px {4}", kind, numberOfImages, width, height, images != null ? "allocated" : "not allocated");
            return images;
        }

        private static void Resize<T>(List<T> list, int count) where T : class
        {
            if (list.Count > count)
            {
                list.RemoveRange(count, list.Count - count);
            }
            while (list.Count < count)
            {
                list.Add(null);
            }
        }

        private sealed class Grid
        {
            public readonly float[] RelX, RelY, Shift;

            public Grid(int size)
            {
                RelX = new float[size];
                RelY = new float[size];
                Shift = new float[size];
            }

            public void Set(float relX, float relY, float shift, int index)
            {
                RelX[index] = relX;
                RelY[index] = relY;
                Shift[index] = shift;
            }
        }
    }
}
