namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatMonitoringAsyncStatusWrapper
  {
    /// <summary>A native status (completion 0) for an action with the given time out.</summary>
    public unsafe AjatMonitoringAsyncStatusWrapper(int timeoutInMillisec)
    {
      m_AjatAsyncStatus = new AjatAsyncStatusHandle();
      m_AjatAsyncStatus.Attach(NativeMethods.New<AjatAsyncStatus>());
      m_TimeoutInMillisec = timeoutInMillisec;
    }
  }
}
