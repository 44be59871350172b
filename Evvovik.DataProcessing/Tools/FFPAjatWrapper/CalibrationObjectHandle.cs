/*
 * Wraps a raw native calibration-object pointer that starts null. Assign attaches a pointer and
 * returns the same handle for chaining, and the implicit conversion yields the raw pointer. Both
 * Dispose branches and the finalizer call Destroy, and Dispose then suppresses finalization so
 * Destroy is not run again by the finalizer.
 */
using System;
using System.Runtime.ExceptionServices;

namespace Evvovik
{
  internal partial class CalibrationObjectHandle : IDisposable
  {
    private unsafe AjatCalibrationObject* _ptr;

    public unsafe CalibrationObjectHandle()
    {
      _ptr = null;
    }
    unsafe ~CalibrationObjectHandle() { Destroy(); }

    public unsafe CalibrationObjectHandle Assign(AjatCalibrationObject* t)
    {
      this.Attach(t);
      return this;
    }
    public static unsafe implicit operator AjatCalibrationObject*(CalibrationObjectHandle an)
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
