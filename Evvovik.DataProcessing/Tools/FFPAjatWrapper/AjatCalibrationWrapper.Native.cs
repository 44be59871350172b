/*
 * Sets up a calibrator's native structs and turns native return codes into logged booleans; only
 * the calibrator struct is created up front, while the parameter and packet handles start empty.
 */
using Evvovik.DataProcessing.Tools.Logging;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatCalibrationWrapper
  {
    /// <summary>
    /// One logger, shared by every wrapper that checks return codes through this class.
    /// </summary>
    private static readonly ILogger Log = new Logger("FFPAjatWrapper");

    public unsafe AjatCalibrationWrapper()
    {
      m_Calibrator = new CalibratorHandle().Assign(NativeMethods.New<AjatCalibratorObject>());
      m_AjatCaliParamsNative = new CalibrationParametersHandle();
      m_CaliPacketNative = new CalibrationPacketHandle();
      m_SensorDataManaged = new AjatSensorDataWrapper();
    }

    private void FreePacket()
    {
      m_CaliPacketNative.Destroy();
      // Both allocation flags are cleared, whichever side allocated the packet.
      m_bMemoryForCaliPacketAlloc = false;
      m_bMemoryForCaliPacketAllocbyAjat = false;
    }

    /// <summary>
    /// True for success; otherwise logs the message with the code as an error and returns false.
    /// </summary>
    internal static bool CheckAndLogTCCS_ReturnCode(TCCS_ReturnCode ret, string message)
    {
      if (ret == TCCS_ReturnCode.TCCS_SUCCESS)
        return true;
      Log.Error("{0} ({1})", message, ret);
      return false;
    }
  }
}
