/*
 * Wraps a raw native calibration-packet pointer that starts null; Assign, a static MemberSelection
 * and an implicit conversion all give access to it. Both Dispose branches and the finalizer call
 * Destroy, and Dispose suppresses finalization afterwards.
 */
using System;
using System.Runtime.ExceptionServices;

namespace Evvovik 
{
  internal partial class CalibrationPacketHandle : IDisposable
  {
    private unsafe AjatCalibrationPacket* _ptr;

    /// <summary>
    /// Takes its pointer from the source's Detach, so this handle becomes the one holding the
    /// packet. The source handle must be non-null.
    /// </summary>
    public unsafe CalibrationPacketHandle(CalibrationPacketHandle an)
    {
      _ptr = an.Detach();
    }
    public unsafe CalibrationPacketHandle()
    {
      _ptr = null;
    }

    [HandleProcessCorruptedStateExceptions]
    unsafe ~CalibrationPacketHandle() { Destroy(); }

    public unsafe CalibrationPacketHandle Assign(AjatCalibrationPacket* t)
    {
      this.Attach(t);
      return this;
    }
    public static unsafe AjatCalibrationPacket* MemberSelection(CalibrationPacketHandle an)
    {
      return an._ptr;
    }
    public static unsafe implicit operator AjatCalibrationPacket*(CalibrationPacketHandle an)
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
