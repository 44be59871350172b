/*
 * Declares four pointer handles used by the data-set wrapper: reorder input buffer, data set,
 * data-set frame buffer and sensor. Each stores one raw native pointer that its constructor sets
 * to null, and all share the same disposal shape: Dispose(true), Dispose(false) and the finalizer
 * call Destroy, and Dispose suppresses finalization so the finalizer does not call Destroy again.
 * Access differs by type: the frame-buffer handle offers only MemberSelection and is the one
 * without Assign.
 */
using System;


namespace Evvovik
{
  internal partial class ReorderInputBufferHandle : IDisposable
  {
    private unsafe AjatReorderInputBuffer* _ptr;

    #region Dispose
    /// <summary>
    /// The finalizer calls Destroy directly, so a handle that was never disposed still reaches
    /// Destroy when it is collected.
    /// </summary>
    unsafe ~ReorderInputBufferHandle() { Destroy(); }

    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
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
    #endregion

    public unsafe ReorderInputBufferHandle() 
    {
      _ptr = null;
    }
    /// <summary>
    /// Attach takes the pointer and the same handle comes back, so the call can be chained.
    /// </summary>
    public unsafe ReorderInputBufferHandle Assign(AjatReorderInputBuffer* t)
    {
      this.Attach(t);
      return this;
    }

    //operators
    public static unsafe AjatReorderInputBuffer* MemberSelection(ReorderInputBufferHandle an)
    {
      return an._ptr;
    }
    /// <summary>
    /// The conversion reads the handle's field, so a null handle throws NullReferenceException
    /// rather than giving a null pointer.
    /// </summary>
    public static unsafe implicit operator AjatReorderInputBuffer* (ReorderInputBufferHandle an)
    {
      return an._ptr;
    }
  }
   
  internal partial class DataSetHandle : IDisposable
  {
    private unsafe AjatDataSet* _ptr;

    #region Dispose
    unsafe ~DataSetHandle() { Destroy(); }
   
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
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
  
    #endregion

    public unsafe DataSetHandle Assign(AjatDataSet* t)
    {
      this.Attach(t);
      return this;
    }

    //operators
    public static unsafe AjatDataSet* MemberSelection(DataSetHandle an)
    {
      return an._ptr;
    }
    public static unsafe implicit operator AjatDataSet* (DataSetHandle an)
    {
      return an._ptr;
    }
    #region Hidden Constructors
    #endregion

    /// <summary>
    /// The constructor sits after the other members, but like the rest it leaves the pointer null
    /// until Assign.
    /// </summary>
    public unsafe DataSetHandle() { _ptr = null; }
  }

  internal partial class DataSetFrameBufferHandle : IDisposable
  {
    private unsafe std.DataSetFrameBuffer* _ptr;

    #region Dispose
    unsafe ~DataSetFrameBufferHandle() { Destroy(); }

    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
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
    #endregion

    /// <summary>
    /// Only MemberSelection reads this pointer; there is no implicit conversion.
    /// </summary>
    public unsafe DataSetFrameBufferHandle() { _ptr = null; }

    //operators
    public static unsafe std.DataSetFrameBuffer* MemberSelection(DataSetFrameBufferHandle an)
    {
      return an._ptr;
    }
  }

  internal partial class SensorHandle : IDisposable
  {
    private unsafe AjatSensor* _ptr;

    #region Dispose
    unsafe ~SensorHandle() { Destroy(); }

    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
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
    #endregion

    public unsafe SensorHandle() { _ptr = null; }

    public unsafe SensorHandle Assign(AjatSensor* t)
    {
      this.Attach(t);
      return this;
    }

    //operators
    public static unsafe implicit operator AjatSensor* (SensorHandle an)
    {
      return an._ptr;
    }
    /// <summary>
    /// Returns the same pointer as the implicit conversion above.
    /// </summary>
    public static unsafe AjatSensor* MemberSelection(SensorHandle an)
    {
      return an._ptr;
    }
  }
}
