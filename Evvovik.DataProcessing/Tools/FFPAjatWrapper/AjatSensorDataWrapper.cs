/*
 * Owns a native sensor handle and a managed sensor-parameter object, and hands the raw sensor
 * pointer to other wrappers in the assembly through GetSensorDataNative.
 */
using System;
using Evvovik.DataProcessing.Tools.DataLibManaged;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;
using System.Runtime.ExceptionServices;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatSensorDataWrapper : IDisposable
  {
    SensorHandle m_AjatSensor;
    FFPAjatWrapperSensorParams m_FFPAjatWrapperSensorData = new FFPAjatWrapperSensorParams();

    /// <summary>
    /// FreeResources and FreeSensorData have empty bodies. Explicit Dispose therefore only disposes
    /// m_AjatSensor, and the finalizer releases nothing here.
    /// </summary>
    private void FreeResources()
    {

    }

    private void FreeSensorData()
    {

    }

    internal unsafe AjatSensor* GetSensorDataNative() { return (AjatSensor*)m_AjatSensor; }
  
     #region Dispose
    ~AjatSensorDataWrapper()
    {
      Dispose(false);
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(Boolean disposing)
    {
      if (disposing)
      {
        try
        {
          FreeResources();
        }
        finally
        {
          // Reached even if FreeResources throws, and m_AjatSensor must be non-null.
          m_AjatSensor.Dispose();
        }
      }
      else
      {
        FreeSensorData();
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
