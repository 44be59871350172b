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
            m_spFBPFastRCUNative = new Evvovik.FBPFastRCUEngine();
        }

        /// <summary>Sets up the engine's volume; false when the engine refuses the settings.</summary>
        public bool Initialize(FBPFastRCUParameter parameter)
        {
            return m_spFBPFastRCUNative.Initialize(parameter);
        }

        /// <summary>The projection matrices of the views, projection i using matrix i.</summary>
        public void SetProjectionMatrices(ProjectionMatrixStorage matrices)
        {
            m_spFBPFastRCUNative.SetProjectionMatrices(matrices);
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
            return m_spFBPFastRCUNative.PushProjection(projection.Index, data, image.Width, image.Height);
        }

        /// <summary>Waits until every pushed projection is in the volume.</summary>
        public void Finish()
        {
            m_spFBPFastRCUNative.Finish();
        }

        /// <summary>Copies axial slice sliceNr of the engine's volume into data.</summary>
        public void GetAxialSlice(int sliceNr, float[] data)
        {
            m_spFBPFastRCUNative.GetAxialSlice(sliceNr, data);
        }

        /// <summary>Frees the engine's volume.</summary>
        public void Release()
        {
            m_spFBPFastRCUNative.Release();
        }
    }
}
