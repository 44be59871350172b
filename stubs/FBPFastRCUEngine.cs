// Stand-in for the GPU back-projection engine behind FBPFastRCUWrapper (a native library that
// cannot be had here). It does no back-projection of its own: every call is handed on to the
// project's filtered back-projection, FBPReferenceRCUWrapper, whatever processing mode is set.
using System;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Plugins.FBPFastRCU;
using Evvovik.DataProcessing.Plugins.FBPReferenceRCU;
using Evvovik.DataProcessing.Tools.ProjectionMatrixStorage;

namespace Evvovik
{
    /// <summary>The back-projection engine as FBPFastRCUWrapper drives it.</summary>
    public interface IFBPFastRCU : IDisposable
    {
        bool Initialize(FBPFastRCUParameter parameter);
        void SetOrigin(double x, double y, double z, double w);
        void SetRotCenter(double x, double y, double z);
        void SetProjectionMatrices(ProjectionMatrixStorage matrices);
        bool PushProjection(int index, float[] data, int width, int height);
        void Finish();
        void GetAxialSlice(int sliceNr, float[] data);
        void Release();
    }

    /// <summary>The stand-in engine.</summary>
    public sealed class FBPFastRCUEngine : IFBPFastRCU
    {
        private readonly FBPReferenceRCUWrapper _fbp = new FBPReferenceRCUWrapper();
        private ProjectionMatrixStorage _matrices;

        public bool Initialize(FBPFastRCUParameter parameter)
        {
            var reference = new FBPReferenceRCUParameter
            {
                VolSizeX = parameter.VolSizeX,
                VolSizeY = parameter.VolSizeY,
                VolSizeZ = parameter.VolSizeZ,
                VoxelSizeX = parameter.VoxelSizeX,
                VoxelSizeY = parameter.VoxelSizeY,
                VoxelSizeZ = parameter.VoxelSizeZ,
                Origin = parameter.Origin,
                InterpolationMode = parameter.InterpolationMode
            };
            return _fbp.Initialize(reference, (key, index, fallback) => _matrices ?? fallback);
        }

        public void SetOrigin(double x, double y, double z, double w)
        {
            _fbp.SetOrigin(new[] { x / w, y / w, z / w });
        }

        public void SetRotCenter(double x, double y, double z)
        {
            _fbp.SetRotationCenter(new[] { x, y, z });
        }

        public void SetProjectionMatrices(ProjectionMatrixStorage matrices)
        {
            _matrices = matrices;
        }

        public bool PushProjection(int index, float[] data, int width, int height)
        {
            _fbp.PushProjection(new BasicProjectionImage<float>(width, height, data) { Index = index });
            return true;
        }

        /// <summary>Pushes are back-projected at once, so nothing is pending.</summary>
        public void Finish()
        {
        }

        public void GetAxialSlice(int sliceNr, float[] data)
        {
            _fbp.GetAxialSlice(sliceNr, data);
        }

        public void Release()
        {
            _fbp.Dispose();
        }

        public void Dispose()
        {
            _fbp.Dispose();
        }
    }
}
