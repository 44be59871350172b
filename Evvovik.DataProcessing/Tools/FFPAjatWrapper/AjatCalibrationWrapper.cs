/*
 * Holds a native calibrator with its calibration parameters and packet, plus a sensor-data wrapper
 * that turns an NVRAM blob into a native sensor struct. PrepareCalibrator decodes the blob and
 * passes the calibrator and sensor pointers to AJAT_CalibPrepareCalibrator. Teardown runs
 * FreeCalibratorWrapper, which frees the calibrator, parameters and packet in that order, each
 * only when its pointer is non-null. Explicit Dispose disposes the sensor wrapper before that and
 * the three handles afterwards.
 */
using System;
using System.Runtime.ExceptionServices;
using Evvovik.DataProcessing.Tools.DataLibManaged;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;


namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatCalibrationWrapper : IDisposable
  {
    CalibratorHandle m_Calibrator;
    Boolean m_bMemoryForCaliPacketAlloc = false;
    Boolean m_bMemoryAllocForCaliObj = false;
    Boolean m_bMemoryAllocForFactoryCali = false;
    Boolean m_bMemoryForCaliPacketAllocbyAjat = false;
    CalibrationParametersHandle m_AjatCaliParamsNative;
    CalibrationPacketHandle m_CaliPacketNative;

    FFPAjatWrapperCalibrationExposureResults m_CalibrationExposureResultsManaged = null;
    FFPAjatWrapperCalibrationResults m_CalibrationResultsManaged = null;
    AjatSensorDataWrapper m_SensorDataManaged = null;

    private unsafe void FreeCalibratorWrapper()
    {
      if ((AjatCalibratorObject*)m_Calibrator != null)
      {
        FreeCalibrator();

      }
      if ((AjatCalibrationParameters*)m_AjatCaliParamsNative != null)
      {
        m_AjatCaliParamsNative.Destroy();
      }
      if ((AjatCalibrationPacket*)m_CaliPacketNative != null)
      {
        FreePacket();
      }

    }

    /// <summary>
    /// Throws ArgumentNullException on a null blob, and the whole blob length is decoded. Returns
    /// the bool from CheckAndLogTCCS_ReturnCode, which is given the failure message.
    /// </summary>
    public unsafe bool PrepareCalibrator(Byte[] nvramSensorDataBlob)
    {
      if (nvramSensorDataBlob == null)
      {
        throw new ArgumentNullException("nvramSensorDataBlob");
      }
      m_SensorDataManaged.DecodeNVRAM(nvramSensorDataBlob, nvramSensorDataBlob.Length);
      TCCS_ReturnCode ret;
      ret = AjatDataProcessorModuleNativeMethods.AJAT_CalibPrepareCalibrator((AjatCalibratorObject*)m_Calibrator, m_SensorDataManaged.GetSensorDataNative());
      return CheckAndLogTCCS_ReturnCode(ret, "Ajat calibrator initialization failed!");
    }

    public unsafe bool FreeCalibrator()
    {
      TCCS_ReturnCode ret = TCCS_ReturnCode.TCCS_SUCCESS;
      // Reads the first pointer-sized value of the native calibrator. The native free runs only
      // when that value is non-zero; otherwise ret stays TCCS_SUCCESS. The handle is destroyed in
      // both cases.
      if (*(IntPtr*)CalibratorHandle.MemberSelection(m_Calibrator) != IntPtr.Zero)
      {
        ret = AjatDataProcessorModuleNativeMethods.AJAT_CalibFreeCalibrator((AjatCalibratorObject*)m_Calibrator);
      }
      m_Calibrator.Destroy();
      
     return CheckAndLogTCCS_ReturnCode(ret,"Ajat calibrator could not be released!");
    }

     
    #region Dispose
    private void CleanupManaged()
    {
      if (null != m_SensorDataManaged)
      {
        m_SensorDataManaged.Dispose();
        m_SensorDataManaged = null;
      }
      FreeCalibratorWrapper();
    }

    ~AjatCalibrationWrapper()
    {
      Dispose(false);
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        try
        {
          CleanupManaged();
        }
        finally
        {
          // These disposals run even if CleanupManaged throws.
          m_CaliPacketNative.Dispose();
          m_AjatCaliParamsNative.Dispose();
          m_Calibrator.Dispose();
        }
      }
      else
      {
        FreeCalibratorWrapper();
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion
  }
}
