/*
 * Wraps a raw native prepare-parameters pointer that starts null. Assign attaches one and returns
 * the handle, and the implicit conversion passes the pointer to callers that fill the native block
 * from managed parameters. Both Dispose branches and the finalizer call Destroy, and Dispose
 * suppresses the finalizer.
 */
using System;
using System.Runtime.ExceptionServices;

namespace Evvovik 
{
  internal partial class PrepareParametersHandle : IDisposable
  {
    private unsafe AjatCalibrationPrepareParameters* _ptr;

    public unsafe PrepareParametersHandle()
    {
      _ptr = null;
    }

    [HandleProcessCorruptedStateExceptions]
    unsafe ~PrepareParametersHandle() { Destroy(); }

    public unsafe PrepareParametersHandle Assign(AjatCalibrationPrepareParameters* t)
    {
      this.Attach(t);
      return this;
    }
    public static unsafe implicit operator AjatCalibrationPrepareParameters*(PrepareParametersHandle an)
    {
      return an._ptr;
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        Destroy();
      }
      else
      {
        Destroy();
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

  }
}
