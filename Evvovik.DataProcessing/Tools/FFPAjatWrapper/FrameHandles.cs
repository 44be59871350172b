/*
 * Declares two pointer handles, one for a native frame and one for a GCHandle wrapper. Each starts
 * with a null pointer and hands it out through MemberSelection or an implicit conversion. Both
 * Dispose branches and the finalizer call Destroy, and Dispose suppresses finalization afterwards.
 */
using System;
using System.Runtime.ExceptionServices;
using Evvovik.DataProcessing.Tools.DataLibManaged;

namespace Evvovik
{
  internal partial class FrameHandle : IDisposable
  {
    private unsafe AjatFrame* _ptr;

    unsafe ~FrameHandle() { Destroy(); }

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

    public unsafe FrameHandle() { _ptr = null; }

    /// <summary>
    /// Attach receives the pointer and the handle itself is returned for chaining; the GCHandle
    /// wrapper handle has no such method.
    /// </summary>
    public unsafe FrameHandle Assign(AjatFrame* t)
    {
      this.Attach(t);
      return this;
    }
    public static unsafe AjatFrame* MemberSelection(FrameHandle an)
    {
      return an._ptr;
    }
    public static unsafe implicit operator AjatFrame*(FrameHandle an)
    {
      return an._ptr;
    }
  }

  internal partial class GCHandleWrapperHandle : IDisposable
  {
    private unsafe GCHandleWrapper* _ptr;

    unsafe ~GCHandleWrapperHandle() { Destroy(); }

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

    public unsafe GCHandleWrapperHandle() { _ptr = null; }

    public static unsafe GCHandleWrapper* MemberSelection(GCHandleWrapperHandle an)
    {
      return an._ptr;
    }
    /// <summary>
    /// Like MemberSelection, this reads the field, so it throws NullReferenceException on a null
    /// handle.
    /// </summary>
    public static unsafe implicit operator GCHandleWrapper*(GCHandleWrapperHandle an)
    {
      return an._ptr;
    }
  }
}
