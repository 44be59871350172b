using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.ProjectionMatrixStorage;

namespace Evvovik.DataProcessing.Plugins.FBPFastRCU
{
    /// <summary>
    /// The managed side of the back-projection engine: hands settings, matrices and projections
    /// (as float images) on to it.
    /// </summary>
    public partial class FBPFastRCUWrapper
    {
        public FBPFastRCUWrapper()
        {
            _engine = new Evvovik.FBPFastRCUEngine();
        }

        /// <summary>Sets up the engine's volume; false when the engine refuses the settings.</summary>
        public bool Initialize(FBPFastRCUParameter parameter)
        {
            return _engine.Initialize(parameter);
        }

        /// <summary>The projection matrices of the views, projection i using matrix i.</summary>
        public void SetProjectionMatrices(ProjectionMatrixStorage matrices)
        {
            _engine.SetProjectionMatrices(matrices);
        }

        /// <summary>
        /// Back-projects rows minRow to maxRow - 1 of the projection (16-bit or float pixels);
        /// the other rows count as zero.
        /// </summary>
        public bool PushProjection(IProjection projection, int minRow, int maxRow)
        {
            var image = (IGenericImage)projection;
            var data = new float[image.Width * image.Height];
            var floats = projection as IImage<float>;
            var shorts = projection as IImage<ushort>;
            if (floats == null && shorts == null)
                return false;
            for (int i = minRow * image.Width; i < maxRow * image.Width; i++)
                data[i] = floats != null ? floats.Data[i] : shorts.Data[i];
            return _engine.PushProjection(projection.Index, data, image.Width, image.Height);
        }

        /// <summary>Waits until every pushed projection is in the volume.</summary>
        public void Finish()
        {
            _engine.Finish();
        }

        /// <summary>Copies axial slice sliceNr of the engine's volume into data.</summary>
        public void GetAxialSlice(int sliceNr, float[] data)
        {
            _engine.GetAxialSlice(sliceNr, data);
        }

        /// <summary>Frees the engine's volume.</summary>
        public void Release()
        {
            _engine.Release();
        }
    }
}
