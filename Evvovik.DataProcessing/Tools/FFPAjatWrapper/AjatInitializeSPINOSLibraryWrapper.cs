/*
 * Keeps process-wide static settings (thread count, log file name, lost-packet action, log level)
 * and reports a fixed API version. The private constructor stops instances from being created.
 */
using System;
using Evvovik.DataProcessing.Tools.DataLibManaged;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public class AjatInitializeSPINOSLibraryWrapper
  {
    
    static int m_inumberOfThreads = 1;
    static string m_LogFilename = null;
    static AjatLostPacketAction m_packetaction = AjatLostPacketAction.LostPacketKeepLastFrame;
    static TCCS_LogEventType m_loglevel = TCCS_LogEventType.LOG_NONE;

    static volatile int m_AjatInitResult = 0;

    public static void SetNumberOfThreads(int inumberOfThreads)
    {
      m_inumberOfThreads = inumberOfThreads;
    }

    /// <summary>
    /// These casts convert by numeric value, so each wrapper enum member must share its value with
    /// the matching native member. No range check is made.
    /// </summary>
    public static void SetAjatLostPacketAction(FFPAjatWrapperDefinitions.AjatLostPacketActionWrapper packetaction)
    {
      m_packetaction = (AjatLostPacketAction)packetaction;
    }

    public static void SetLogLevel(FFPAjatWrapperDefinitions.TCCS_LogEventTypeWrapper loglevel)
    {
      m_loglevel = (TCCS_LogEventType)loglevel;
    }

    public static Int32 GetSpinosAPIVersion() { return 12; }

    private AjatInitializeSPINOSLibraryWrapper()
    {
    }
    
  }
}
