/*
 * Pairs a native frame handle with the managed 16-bit frame it represents and with a handle on a
 * GCHandle wrapper, and exposes both frames. Explicit Dispose destroys the wrapper, then disposes
 * the wrapper and frame handles even if that throws. The finalizer only destroys the wrapper.
 */
using System;
using Evvovik.DataProcessing.Tools.DataLibManaged;
using Evvovik.DataProcessing.Base.Definitions;
using System.Runtime.ExceptionServices;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatFrameWrapper : IDisposable
  {
    FrameHandle m_AjatFrameNative;
    IAjatFrame<UInt16> m_AjatFrameManaged;
     

    GCHandleWrapperHandle m_pindataWrapper;
    /// <summary>
    /// FreeNative and CleanupManaged both just call Destroy on m_pindataWrapper, so it must be
    /// non-null when either one runs.
    /// </summary>
    private void FreeNative()
    {
      m_pindataWrapper.Destroy();
    }
    private void CleanupManaged()
    {
      m_pindataWrapper.Destroy();
    }

    public IAjatFrame<UInt16> GetAjatFrameManaged() { return m_AjatFrameManaged; }

    internal unsafe AjatFrame* GetAjatFrameNative() { return (AjatFrame*)m_AjatFrameNative; }


    #region Dispose
    
    ~AjatFrameWrapper()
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
          if (m_pindataWrapper != null)
          {
            m_pindataWrapper.Dispose();
          }
          if (m_AjatFrameNative != null)
          {
            m_AjatFrameNative.Dispose();
          }
        }
      }
      else
      {
        FreeNative();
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
