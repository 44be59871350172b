/*
 * Declares handles for three native arrays: a sized block for X-ray parameters, a parameter-set
 * array and an interval buffer. Each constructor sets the pointer to null, and each handle exposes
 * it through an implicit conversion. Both Dispose branches and the finalizer call Destroy, and
 * Dispose suppresses finalization. None of the three has Assign, and only the interval handle also
 * offers MemberSelection.
 */
using System;
using System.Runtime.ExceptionServices;

namespace Evvovik
{
  internal partial class XRayParamsArrayHandle : IDisposable
  {
    private unsafe std.SizedBlockA* _ptr;

    public unsafe XRayParamsArrayHandle()
    {
      _ptr = null;
    }
    unsafe ~XRayParamsArrayHandle() { Destroy(); }

    public static unsafe implicit operator std.SizedBlockA*(XRayParamsArrayHandle an)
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

  internal partial class ParamSetArrayHandle : IDisposable
  {
    private unsafe std.ParamSetArray* _ptr;

    public unsafe ParamSetArrayHandle()
    {
      _ptr = null;
    }
    unsafe ~ParamSetArrayHandle() { Destroy(); }

    /// <summary>
    /// The calibration-apply wrapper casts through this conversion to check for a null pointer
    /// before calling the native parameter-set free.
    /// </summary>
    public static unsafe implicit operator std.ParamSetArray*(ParamSetArrayHandle an)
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

  internal partial class IntervalHandle : IDisposable
  {
    private unsafe std.IntervalBuffer* _ptr;

    public unsafe IntervalHandle()
    {
      _ptr = null;
    }
    unsafe ~IntervalHandle() { Destroy(); }

    /// <summary>
    /// Returns the same pointer as the conversion below, and the handle must be non-null.
    /// </summary>
    public static unsafe std.IntervalBuffer* MemberSelection(IntervalHandle an)
    {
      return an._ptr;
    }
    public static unsafe implicit operator std.IntervalBuffer*(IntervalHandle an)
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
