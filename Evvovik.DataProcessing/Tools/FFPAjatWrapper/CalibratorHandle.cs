/*
 * Wraps a raw native calibrator pointer that starts null. It hands the pointer out through
 * MemberSelection or the implicit conversion and takes one in through Assign, which returns the
 * same handle. Both dispose paths and the finalizer call Destroy, and after Dispose the finalizer
 * is suppressed.
 */
using System;
using System.Runtime.ExceptionServices;
namespace Evvovik
{
  internal partial class CalibratorHandle : IDisposable
  {
    private unsafe AjatCalibratorObject* _ptr;

    public unsafe CalibratorHandle()
    {
      _ptr = null;
    }
    [HandleProcessCorruptedStateExceptions]
    unsafe ~CalibratorHandle() { Destroy(); }

    public unsafe CalibratorHandle Assign(AjatCalibratorObject* t)
    {
      this.Attach(t);
      return this;
    }
    public static unsafe AjatCalibratorObject* MemberSelection(CalibratorHandle an)
    {
      return an._ptr;
    }
    public static unsafe implicit operator AjatCalibratorObject*(CalibratorHandle an)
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
