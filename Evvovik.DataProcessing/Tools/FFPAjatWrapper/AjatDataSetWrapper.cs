/*
 * Manages a native data set, a reorder input buffer with its sensor struct, and an array of
 * managed frame wrappers. InitializeBuffer resets the packet count and writes sensor parameters
 * through the buffer. GetDataSetNative hands the raw data-set pointer to other wrappers in the
 * assembly. Cleanup disposes the frames first, then releases the buffer sensor, the buffer and the
 * data set. Explicit Dispose then disposes every remaining non-null handle, while the finalizer
 * does only the native part.
 */
using System;
using System.Runtime.ExceptionServices;
using Evvovik.DataProcessing.Tools.DataLibManaged;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatDataSetWrapper : IDisposable
  {
    ReorderInputBufferHandle m_AjatDataBuffer = null;
    DataSetHandle m_AjatDataSet = null;
    DataSetFrameBufferHandle m_AjatDataSetFrameBuffer = null;
    SensorHandle m_AjatDataSetSensor = null;
    SensorHandle m_AjatDataBufferSensor = null;
    FFPAjatWrapperDataSetParams m_DataSetParams= new FFPAjatWrapperDataSetParams();

    private AjatFrameWrapper[] m_AjatFrames = null;
    Boolean m_bMemAllocFrameData = false;
    Boolean m_bMemAllocFrameArray = false;
    int m_iPacketCount = 0;
    private void CleanupManaged()
    {
      FreeAjatFrames();
      CleanUpNative();
    }
    /// <summary>
    /// The first 64-bit field of the native reorder buffer is cleared only when the pointer is
    /// non-null and the field is non-zero. This happens before the buffer's sensor handle and the
    /// buffer handle are destroyed.
    /// </summary>
    private unsafe void CleanUpNative()
    {
      if ((AjatReorderInputBuffer*)m_AjatDataBuffer != null && *(long*)ReorderInputBufferHandle.MemberSelection(m_AjatDataBuffer) != 0L)
      {
        *(long*)ReorderInputBufferHandle.MemberSelection(m_AjatDataBuffer) = 0L;
      }
      if (m_AjatDataBufferSensor != null)
      {
        m_AjatDataBufferSensor.Destroy();
      }
      if (m_AjatDataBuffer != null)
      {
        m_AjatDataBuffer.Destroy();
      }
      if (m_AjatDataSet != null)
      {
        FreeDataSet();
      }
    }

    public unsafe void InitializeBuffer(FFPAjatWrapperSensorParams AjatSensorData)
    {
      m_iPacketCount = 0;
      // Passes the first 64-bit field of the native reorder buffer as the target for the sensor
      // parameters. m_AjatDataBuffer must therefore be a non-null handle holding a non-null
      // pointer beforehand.
      AjatSensorDataWrapper.WriteDataToSensorStruct(*(long*)ReorderInputBufferHandle.MemberSelection(m_AjatDataBuffer), AjatSensorData);

    }

    internal unsafe AjatDataSet* GetDataSetNative() { return (AjatDataSet*)m_AjatDataSet; }


    /// <summary>
    /// Null entries are skipped. The array reference is dropped after disposal, so a second call
    /// does nothing.
    /// </summary>
    private void FreeAjatFrames()
    {
      if (m_AjatFrames != null)
      {
        foreach (AjatFrameWrapper fr in m_AjatFrames)
        {
          if (fr != null)
            fr.Dispose();
        }
        m_AjatFrames = null;
      }
    }
    #region Dispose
    ~AjatDataSetWrapper()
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
          if (m_AjatDataBufferSensor != null)
          {
            m_AjatDataBufferSensor.Dispose();
          }
          if (m_AjatDataSetSensor != null)
          {
            m_AjatDataSetSensor.Dispose();
          }
          if (m_AjatDataSetFrameBuffer != null)
          {
            m_AjatDataSetFrameBuffer.Dispose();
          }
          if (m_AjatDataSet != null)
          {
            m_AjatDataSet.Dispose();
          }
          if (m_AjatDataBuffer != null)
          {
            m_AjatDataBuffer.Dispose();
          }

        }
      }
      else
      {
        CleanUpNative();  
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
