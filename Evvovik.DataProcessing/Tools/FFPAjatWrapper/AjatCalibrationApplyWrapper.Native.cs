/*
 * Keeps the native structs behind a calibration apply step: a calibration packet, a calibration
 * object, a parameter-set array and the prepare parameters, each paired with a flag that says
 * whether it is set up. The constructor creates only the prepare-parameter struct; the packet and
 * object handles start empty. Each free method destroys its struct and clears the matching flag,
 * and the array's free also resets its length to 0. Masking criteria reach native code by copying
 * the managed ranges field by field into the prepare-parameter struct.
 */
using System.Linq;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatCalibrationApplyWrapper
  {
    public unsafe AjatCalibrationApplyWrapper()
    {
      m_CaliPacket = new CalibrationPacketHandle();
      m_CalibrationObject = new CalibrationObjectHandle();
      m_PrepareParams = new PrepareParametersHandle().Assign(NativeMethods.New<AjatCalibrationPrepareParameters>());
    }

    private void FreeCalibrationPacket(CalibrationPacketHandle packet)
    {
      packet.Destroy();
      m_MemoryForCaliPacketAlloc = false;
    }

    private void CalibFreeObject()
    {
      m_CalibrationObject.Destroy();
      m_bCaliObjectPrepared = false;
    }

    private void CalibFreeParameterSetArray()
    {
      m_CalibrationParamSetArray.Destroy();
      m_bParamSetArrayPrepared = false;
      m_iLenghtParamSetArray = 0;
    }

    /// <summary>
    /// Copies the masking criteria into the native prepare parameters; false when there is no
    /// native struct or a criterion is missing.
    /// </summary>
    private static unsafe bool SetAjatCalibrationPrepareParametersManagedToNative(AjatCalibrationPrepareParameters* native, FFPAjatWrapperCalibrationPrepareParameters managed)
    {
      var c = managed.MaskingCriteria;
      // All six ranges are checked before any field is written, so a false result leaves the
      // native struct as it was.
      if (native == null || c == null ||
          new[] { c.MaxGain, c.MinGain, c.MedianGain, c.MaxGainEdge, c.MinGainEdge, c.MedianGainEdge }.Any(r => r == null))
        return false;
      native->EdgeRegionHeight = c.EdgeRegionHeight;
      native->EdgeRegionWidth = c.EdgeRegionWidth;
      native->NeighHeight = c.NeighHeight;
      native->NeighWidth = c.NeighWidth;
      native->MaxGain = ToNative(c.MaxGain);
      native->MinGain = ToNative(c.MinGain);
      native->MedianGain = ToNative(c.MedianGain);
      native->MaxGainEdge = ToNative(c.MaxGainEdge);
      native->MinGainEdge = ToNative(c.MinGainEdge);
      native->MedianGainEdge = ToNative(c.MedianGainEdge);
      return true;
    }

    private static AjatParameterRange ToNative(FFPAjatWrapperParameterRange r)
    {
      return new AjatParameterRange { GlobalHigh = r.GlobalHigh, GlobalLow = r.GlobalLow, LocalHigh = r.LocalHigh, LocalLow = r.LocalLow };
    }
  }
}
