/*
 * Wraps a native panoramic reconstruction object and passes autofocus modification grids,
 * projection matrices and sensor points to it, keeping a few program settings on the managed side.
 * Most public methods forward their arguments unchanged to the native object and return its
 * result. The private conversion helpers first resize the native storage to the list count, then
 * write each entry at its index. Program type, angle, jaw region and part image number are stored
 * together and only the part image number is read back. Disposing the wrapper disposes the native
 * object.
 */
using System;
using System.Collections.Generic;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Tools.FFPanCommonWrapper
{
    public partial class FFPanRCUWrapper : IDisposable
    {
        /// <summary>
        /// Program settings stored as a group by SetInternalWrapperMembers; each call overwrites
        /// all four.
        /// </summary>
        private P2K_EO_FCTID_TYPE m_programType;
        private P2K_EO_FCTID_TYPE m_tmjAngle;
        private P2K_EO_FCTID_TYPE m_jawRegion;
        /// <summary>
        /// Returned as is by GetPartImageNumber.
        /// </summary>
        private int m_PartImage;

        /// <summary>
        /// Target of every forwarded call; it is released only when Dispose(true) runs.
        /// </summary>
        private readonly NativeFFPanRcu m_spFFPanRCUNative;

        public void InitLocalAutofocusModifications(int size, int localAFGridSizeX, int localAFGridSizeY)
        {
            // Arguments pass through unchanged; this wrapper does no range check on size or grid
            // dimensions.
            m_spFFPanRCUNative.InitLocalAutofocusModifications(size, localAFGridSizeX, localAFGridSizeY);
        }

        public void SetLocalAutofocusModification(float relX, float relY, float beamShiftValue, int index)
        {
            // The index is not checked here, so it must fit the size given to the matching Init
            // call.
            m_spFFPanRCUNative.SetLocalAutofocusModification(relX, relY, beamShiftValue, index);
        }

        public void InitGlobalAutofocusModifications(int size, int globalAFGridSizeX, int globalAFGridSizeY)
        {
            m_spFFPanRCUNative.InitGlobalAutofocusModifications(size, globalAFGridSizeX, globalAFGridSizeY);
        }

        /// <summary>
        /// Same forwarding as the local variant, with the index and size rules tied to
        /// InitGlobalAutofocusModifications.
        /// </summary>
        public void SetGlobalAutofocusModification(float relX, float relY, float beamShiftValue, int index)
        {
            m_spFFPanRCUNative.SetGlobalAutofocusModification(relX, relY, beamShiftValue, index);
        }

        public void CreateReferenceMeshForCanceledAutofocus()
        {
            m_spFFPanRCUNative.CreateReferenceMeshForCanceledAutofocus();
        }

        public void CreateFinalMeshForInitialGlobalAutofocus()
        {
            m_spFFPanRCUNative.CreateFinalMeshForInitialGlobalAutofocus();
        }

        public int GetPanImageWidth()
        {
            return m_spFFPanRCUNative.GetPanImageWidth();
        }

        public int GetPanImageHeight()
        {
            return m_spFFPanRCUNative.GetPanImageHeight();
        }

        public int GetPartImageNumber()
        {
            // Returns the value last stored by SetInternalWrapperMembers, or 0 if it was never
            // called.
            return m_PartImage;
        }

        public bool AllocateMemoryForPreCalcLayerImages(int width, int height, int numberOfImages)
        {
            // The boolean comes straight from the native allocation and is not checked here.
            return m_spFFPanRCUNative.AllocateMemoryForPreCalcLayerImages(width, height, numberOfImages);
        }

        public bool AllocateMemoryForPreCalcAngleImages(int width, int height, int numberOfImages)
        {
            return m_spFFPanRCUNative.AllocateMemoryForPreCalcAngleImages(width, height, numberOfImages);
        }

        public void InitalizeInnerAndOuterFocalPoints(float minLayerValue, float maxLayerValue)
        {
            m_spFFPanRCUNative.InitalizeInnerAndOuterFocalPoints(minLayerValue, maxLayerValue);
        }

        private int GetUnmanagedSensorFrameRate(int rawImageHeight, int rawImageWidth)
        {
            // Only this exact size returns 300. For example, height 1510 with width 64 gives 300,
            // while 1510 by 128 falls through to 294.
            if (rawImageHeight == 1510 && rawImageWidth == 64)
            {
                return 300;
            }
            else
            {
                return 294;
            }
        }

        private void ConvertAndSetManagedAutofocusDataToUnmanaged(FFPanRecoData ffPanRecoData)
        {
            // Global data is handed over before local data; both helpers read the same reco data
            // object.
            ConvertAndSetManagedGlobalAutofocusDataToUnmanaged(ffPanRecoData);
            ConvertAndSetManagedLocalAutofocusDataToUnmanaged(ffPanRecoData);
        }

        /// <summary>
        /// Converts the internal managed <see cref="List{ProjectionMatrix}"/> object to unmanaged and set it on 
        /// CUDA side.
        /// </summary>
        /// <param name="projectionMatricesList">The projection matrices list.</param>
        private void ConvertAndSetManagedProjectionMatricesListToUnmanaged(List<ProjectionMatrix> projectionMatricesList)
        {
            // A null list leaves the native projection matrices untouched, while an empty list
            // resizes them to zero.
            if (projectionMatricesList != null)
            {
                int projectionMatrixCount = projectionMatricesList.Count;
                // Resizing comes first so that each later SetProjectionMatrix index from 0 to
                // count minus one has a slot.
                m_spFFPanRCUNative.ResizeProjectionMatrixAmount(projectionMatrixCount);

                for (int index = 0; index < projectionMatrixCount; ++index)
                {
                    // Only the first three rows of each matrix are sent, as twelve values in
                    // row-major order followed by the list index.
                    m_spFFPanRCUNative.SetProjectionMatrix(projectionMatricesList[index].At(0, 0),
                                                         projectionMatricesList[index].At(0, 1),
                                                         projectionMatricesList[index].At(0, 2),
                                                         projectionMatricesList[index].At(0, 3),
                                                         projectionMatricesList[index].At(1, 0),
                                                         projectionMatricesList[index].At(1, 1),
                                                         projectionMatricesList[index].At(1, 2),
                                                         projectionMatricesList[index].At(1, 3),
                                                         projectionMatricesList[index].At(2, 0),
                                                         projectionMatricesList[index].At(2, 1),
                                                         projectionMatricesList[index].At(2, 2),
                                                         projectionMatricesList[index].At(2, 3),
                                                         index);
                }
            }
        }

        /// <summary>
        /// Converts the internal managed sensor point list to unmanaged and set it on 
        /// CUDA side.
        /// </summary>
        /// <param name="sensorPointList">The sensor point list.</param>
        private void ConvertAndSetManagedSensorPointListToUnmanaged(List<float[]> sensorPointList)
        {
            // A null list changes nothing natively; an empty list resizes the native point storage
            // to zero.
            if (sensorPointList != null)
            {
                int sensorPointsCount = sensorPointList.Count;
                m_spFFPanRCUNative.ResizeSensorPointsAmount(sensorPointsCount);

                for (int index = 0; index < sensorPointsCount; ++index)
                {
                    float[] sensorPoint = sensorPointList[index];

                    // Only the first three components are sent; an array with fewer than three
                    // elements throws IndexOutOfRangeException here.
                    m_spFFPanRCUNative.SetSensorPoint(sensorPoint[0],
                                                       sensorPoint[1],
                                                       sensorPoint[2],
                                                       index);
                }
            }
        }

        private void SetInternalWrapperMembers(P2K_EO_FCTID_TYPE programType, P2K_EO_FCTID_TYPE tmjAngle, P2K_EO_FCTID_TYPE jawRegion, int partImage)
        {
            m_programType = programType;
            m_tmjAngle = tmjAngle;
            m_jawRegion = jawRegion;
            m_PartImage = partImage;
        }

        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released, so the native object is freed only through
            // the public Dispose.
            if (disposing)
            {
                m_spFFPanRCUNative.Dispose();
            }
        }

        /// <summary>
        /// Releases all resources used by this <see cref="FFPanRCUWrapper"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime that no finalizer call is needed, since cleanup has already run.
            GC.SuppressFinalize(this);
        }
    }
}
