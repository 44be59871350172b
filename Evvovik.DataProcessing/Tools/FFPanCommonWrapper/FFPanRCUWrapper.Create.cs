using System;

namespace Evvovik.DataProcessing.Tools.FFPanCommonWrapper
{
    public partial class FFPanRCUWrapper
    {
        /// <summary>
        /// Creates the pan reconstruction engine for the recording's raw image size and sensor
        /// frame rate, and hands it the projection matrices, sensor points and autofocus grids.
        /// </summary>
        public FFPanRCUWrapper(FFPanRecoData ffPanRecoData)
        {
            m_spFFPanRCUNative = new NativeFFPanRcu(ffPanRecoData.RawImageWidth, ffPanRecoData.RawImageHeight,
                GetUnmanagedSensorFrameRate(ffPanRecoData.RawImageHeight, ffPanRecoData.RawImageWidth));
            SetInternalWrapperMembers(ffPanRecoData.ProgramType, ffPanRecoData.TmjAngle, ffPanRecoData.JawRegion, ffPanRecoData.PartImage);
            ConvertAndSetManagedProjectionMatricesListToUnmanaged(ffPanRecoData.ProjectionMatrices);
            ConvertAndSetManagedSensorPointListToUnmanaged(ffPanRecoData.SensorPoints);
            ConvertAndSetManagedAutofocusDataToUnmanaged(ffPanRecoData);
        }

        private void ConvertAndSetManagedGlobalAutofocusDataToUnmanaged(FFPanRecoData ffPanRecoData)
        {
            SetAutofocusGrid(ffPanRecoData.GlobalAutofocus, InitGlobalAutofocusModifications, SetGlobalAutofocusModification);
        }

        private void ConvertAndSetManagedLocalAutofocusDataToUnmanaged(FFPanRecoData ffPanRecoData)
        {
            SetAutofocusGrid(ffPanRecoData.LocalAutofocus, InitLocalAutofocusModifications, SetLocalAutofocusModification);
        }

        /// <summary>
        /// Sizes the engine's grid, then sets each node in order; a null grid keeps the previous one.
        /// </summary>
        private static void SetAutofocusGrid(FFPanRecoData.AutofocusGrid grid, Action<int, int, int> init, Action<float, float, float, int> set)
        {
            if (grid == null)
            {
                return;
            }
            init(grid.Modifications.Count, grid.SizeX, grid.SizeY);
            for (int index = 0; index < grid.Modifications.Count; ++index)
            {
                var modification = grid.Modifications[index];
                set(modification.RelX, modification.RelY, modification.BeamShiftValue, index);
            }
        }
    }
}
