/*
 * Owns the native pieces used to apply a calibration (packet, calibration object, prepare
 * parameters, X-ray and parameter-set arrays, a dark-frame interval buffer) plus a managed
 * AjatDataSetWrapper, and releases them in a fixed order. Callers copy managed prepare parameters
 * into the native block and load frames into a new data set, which replaces and disposes any
 * earlier one. Dispose(true) disposes the data set and runs FreeCalibrationObject, then disposes
 * each non-null handle in a finally block so the handles are reached even if cleanup throws. The
 * finalizer path runs only FreeCalibrationObject.
 */
using System;
using System.Runtime.ExceptionServices;
using Evvovik.DataProcessing.Tools.DataLibManaged;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatCalibrationApplyWrapper : IDisposable
  {
    CalibrationPacketHandle m_CaliPacket;

    Boolean m_MemoryForCaliPacketAlloc = false;
    Boolean m_MemoryForDiaPacketAlloc = false;
    CalibrationObjectHandle m_CalibrationObject;
    Boolean m_bCaliObjectPrepared = false;
    PrepareParametersHandle m_PrepareParams = null;

    XRayParamsArrayHandle m_CaliXRayParamsArray;
    ParamSetArrayHandle m_CalibrationParamSetArray;
    bool m_bParamSetArrayPrepared = false;
    UInt32 m_iLenghtParamSetArray = 0;
    IntervalHandle m_AjatInterval;
    Int32 m_iNumInterval = 0;
    AjatDataSetWrapper DataSetWrapper;
    FFPAjatWrapperCalibrationResults m_CaliResultsManaged = null;
    Boolean m_blemish = false;

    /// <summary>
    /// Releases in this order: packet, calibration object, interval buffer (count reset to 0),
    /// parameter-set array (native free, then handle), X-ray parameter array, prepare parameters.
    /// Each step has its own null check, so parts that are already empty are skipped.
    /// </summary>
    private unsafe void FreeCalibrationObject()
    {
      if ((AjatCalibrationPacket*)m_CaliPacket != null)
      {
        // The copy constructor takes the pointer out of m_CaliPacket through Detach, so the free
        // call receives a fresh handle holding the packet.
        FreeCalibrationPacket(new CalibrationPacketHandle(m_CaliPacket)); 
      }
      if ((AjatCalibrationObject*)m_CalibrationObject != null)
      {
        CalibFreeObject();
      }
      if (m_AjatInterval != null)
      {
        m_AjatInterval.Destroy();
        m_iNumInterval = 0;
      }
      if (m_CalibrationParamSetArray != null)
      {
        // The native free needs all three conditions: a non-null pointer, a prepared array and
        // m_blemish false. For example, a prepared array with m_blemish true skips this step, and
        // only the handle is destroyed below.
        if (((std.ParamSetArray*)m_CalibrationParamSetArray != null) && (m_bParamSetArrayPrepared) && !m_blemish)
          CalibFreeParameterSetArray();
        
      }
      if (m_CalibrationParamSetArray != null)
      {
        m_CalibrationParamSetArray.Destroy();
      }
      if (m_CaliXRayParamsArray != null)
      {
        m_CaliXRayParamsArray.Destroy();
      }
      if (m_PrepareParams != null)
      {
        m_PrepareParams.Destroy();
      }
    }

    public unsafe bool InitializeCalibrationPrepareParameters(FFPAjatWrapperCalibrationPrepareParameters PrepareParams)
    {
      bool bret = false;
      if (PrepareParams != null)
      {
        // The implicit conversion reads m_PrepareParams, so that handle must be assigned before
        // this call. A null PrepareParams returns false without touching it.
        bret = SetAjatCalibrationPrepareParametersManagedToNative((AjatCalibrationPrepareParameters*)m_PrepareParams, PrepareParams);
      }
      return bret;
    }

    /// <summary>
    /// Returns false and keeps the current data set when the frames or data-set parameters are
    /// null; sensor parameters are passed on unchecked. Otherwise the old wrapper is disposed
    /// first, so only one data set is held at a time. True is returned once frame loading returns
    /// without throwing.
    /// </summary>
    public bool InitializeDataSet(IAjatFrame<ushort>[] framearray, FFPAjatWrapperDataSetParams DataSetParams, FFPAjatWrapperSensorParams SensorDataparams)
    {
      bool bret = false;
      if ((framearray != null) && (DataSetParams != null))
      {
        if (DataSetWrapper != null)
        {
          DataSetWrapper.Dispose();
        }
        DataSetWrapper = new AjatDataSetWrapper();
        DataSetWrapper.InitializeDataSetWithFrameData(DataSetParams, SensorDataparams,  framearray);
        bret = true;
      }
      return bret;
    }

    
    #region Dispose

    ~AjatCalibrationApplyWrapper()
    {
      Dispose(false);
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(Boolean disposing)
    {
      if (disposing)
      {
        try
        {
          CleanupManaged();
        }
        finally
        {
          if (m_AjatInterval != null)
          {
            m_AjatInterval.Dispose();
          }
          if (m_CalibrationParamSetArray != null)
          {
            m_CalibrationParamSetArray.Dispose();
          }
          if (m_CaliXRayParamsArray != null)
          {
            m_CaliXRayParamsArray.Dispose();
          }
          if (m_PrepareParams != null)
          {
            m_PrepareParams.Dispose();
          }
          if (m_CalibrationObject != null)
          {
            m_CalibrationObject.Dispose();
          }
          if (m_CaliPacket != null)
          {
            m_CaliPacket.Dispose();
          }
        }
      }
      else
      {
        FreeCalibrationObject();
      }
    }
    public void FreeDarkFramesInterval( )
    {
      if (m_AjatInterval != null)
      {
        m_AjatInterval.Destroy();
        m_iNumInterval = 0;
      }
    }
    private void CleanupManaged()
    {
      if (null != this.DataSetWrapper)
      {
        this.DataSetWrapper.Dispose();
        this.DataSetWrapper = null;
      }
      FreeCalibrationObject();
    }

    /// <summary>
    /// SuppressFinalize after the full cleanup stops the finalizer from running
    /// FreeCalibrationObject a second time.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

  }
}
