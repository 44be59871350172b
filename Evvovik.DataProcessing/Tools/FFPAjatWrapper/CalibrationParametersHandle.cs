/*
 * Wraps a raw native calibration-parameters pointer that starts null. Assign attaches one and
 * returns this handle, while MemberSelection and the implicit conversion both return the raw
 * pointer; either one throws NullReferenceException on a null handle. Disposal and finalization
 * both end in Destroy, and Dispose suppresses the finalizer.
 */
using System;
using System.Runtime.ExceptionServices;
namespace Evvovik
{
  internal partial class CalibrationParametersHandle : IDisposable
  {
    private unsafe AjatCalibrationParameters* _ptr;

    public unsafe CalibrationParametersHandle()
    {
      _ptr = null;
    }
    unsafe ~CalibrationParametersHandle() { Destroy(); }

    public unsafe CalibrationParametersHandle Assign(AjatCalibrationParameters* t)
    {
      this.Attach(t);
      return this;
    }
    public static unsafe AjatCalibrationParameters* MemberSelection(CalibrationParametersHandle an)
    {
      return an._ptr;
    }
    public static unsafe implicit operator AjatCalibrationParameters*(CalibrationParametersHandle an)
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
