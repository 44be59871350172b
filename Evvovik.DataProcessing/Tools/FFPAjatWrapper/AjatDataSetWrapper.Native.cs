using System.Linq;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatDataSetWrapper
  {
    /// <summary>An empty data set with a reorder buffer for incoming packets.</summary>
    public unsafe AjatDataSetWrapper()
    {
      m_AjatDataBufferSensor = new SensorHandle().Assign(NativeMethods.New<AjatSensor>());
      m_AjatDataBuffer = new ReorderInputBufferHandle().Assign(NativeMethods.New<AjatReorderInputBuffer>());
      ReorderInputBufferHandle.MemberSelection(m_AjatDataBuffer)->Sensor = (long)(AjatSensor*)m_AjatDataBufferSensor;
    }

    /// <summary>
    /// Builds the native data set for the sensor, room for MaxNumFrames frames (the frame count
    /// when 0), and copies the frames into it. NumFrames and HighestValidIndex are written back
    /// to dataSetParams. False when the sensor or a frame does not fit.
    /// </summary>
    public unsafe bool InitializeDataSetWithFrameData(FFPAjatWrapperDataSetParams dataSetParams, FFPAjatWrapperSensorParams sensorParams, IAjatFrame<ushort>[] frames)
    {
      FreeAjatFrames();
      if (m_AjatDataSet != null)
        FreeDataSet();
      m_AjatDataSetSensor = new SensorHandle().Assign(NativeMethods.New<AjatSensor>());
      AjatSensorDataWrapper.WriteDataToSensorStruct((long)(AjatSensor*)m_AjatDataSetSensor, sensorParams);
      m_AjatDataSet = new DataSetHandle().Assign(NativeMethods.New<AjatDataSet>());
      m_AjatDataSetFrameBuffer = new DataSetFrameBufferHandle();
      m_AjatDataSetFrameBuffer.Attach(NativeMethods.New<std.DataSetFrameBuffer>());
      var maxNumFrames = dataSetParams.MaxNumFrames > 0 ? dataSetParams.MaxNumFrames : frames.Length;
      var ret = NativeMethods.AJAT_DataSetAllocate(m_AjatDataSet, m_AjatDataSetSensor,
        DataSetFrameBufferHandle.MemberSelection(m_AjatDataSetFrameBuffer), maxNumFrames);
      m_AjatFrames = frames.Select(frame => new AjatFrameWrapper(frame)).ToArray();
      foreach (var frame in m_AjatFrames)
      {
        if (ret == TCCS_ReturnCode.TCCS_SUCCESS)
          ret = NativeMethods.AJAT_DataSetAddFrame(m_AjatDataSet, frame.GetAjatFrameNative());
      }
      var dataSet = DataSetHandle.MemberSelection(m_AjatDataSet);
      m_DataSetParams.MaxNumFrames = dataSetParams.MaxNumFrames = maxNumFrames;
      m_DataSetParams.NumFrames = dataSetParams.NumFrames = dataSet->NumFrames;
      m_DataSetParams.HighestValidIndex = dataSetParams.HighestValidIndex = dataSet->HighestValidIndex;
      return AjatCalibrationWrapper.CheckAndLogTCCS_ReturnCode(ret, "Ajat data set could not be built!");
    }

    private unsafe void FreeDataSet()
    {
      m_AjatDataSetFrameBuffer?.Destroy();
      m_AjatDataSetSensor?.Destroy();
      m_AjatDataSet.Destroy();
    }
  }
}
