/*
 * Decodes each incoming byte array with SIMReader and buffers every part image until DataComplete.
 * Initialize must run first because it creates the buffer that ProcessDataObject appends to and
 * Release clears. On completion, projection matrices, sensor points and image counts are written
 * as metadata, and then the buffered images are forwarded in arrival order, followed by the
 * completion signal. A failure while writing metadata is only logged, so the images are still
 * forwarded.
 */
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.SIMHandler;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SimpleTestLib
{
  /// <summary>
  /// The SIMReaderCorrector reads SIMData and then passes the images downstream.
  /// </summary>
  /// <seealso cref="DPComponent" />
  /// <seealso cref="ICorrector" />
  [DPComponent(ComponentType = typeof(SIMReaderCorrector), ReqVersion = 1, OverwritesInput = false)]
  public class SIMReaderCorrector : BasicDPComponent<IGenericImage[]>, ICorrector
  {
    /// <summary>
    /// Holds the images from every data object in arrival order and is cleared only by Release.
    /// </summary>
    List<IGenericImage> _corrRawImages;

    public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
    {
      base.Initialize(name, xmlConfig, globalMetaData);
      _corrRawImages = new List<IGenericImage>();
      OnInitialized();
    }

    public override void ProcessDataObject(IDPComponent caller, object dataObject)
    {
      if (!(dataObject is byte[]))
      {
        Logger.Warn("data object is not of the type byte[], ignoring object");
        return;
      }
      SIMReader simReader = new SIMReader(dataObject as byte[]);
      // Parts are added in index order, so a reader with zero parts adds nothing.
      for (int i = 0; i < simReader.GetPartCount(); i++)
      {
        _corrRawImages.Add(simReader.GetPart(i));
      } 
    }

    public override void DataComplete(IDPComponent caller)
    {
      try
      {
        SetMetaData();
      }
      catch (Exception e)
      {
        Logger.Warn("FinishProcessing, unexpected exception while cancelling open tasks: {0}", e.Message);
      }
      finally
      {
        // This runs in finally, so the images and the completion signal still go downstream when
        // metadata writing throws.
        for (int i = 0; i < _corrRawImages.Count; i++)
        {
          ForwardDataObject(_corrRawImages[i]);
        }
        ForwardDataComplete();
        OnDataCompleted();
      }
    }

    public override void Release()
    {
      _corrRawImages.Clear();
      OnReleased();
    }

    /// <summary>
    /// Left empty because images go downstream only through DataComplete.
    /// </summary>
    protected override void TaskComplete(IGenericImage[] argument)
    {
    }

    private void SetMetaData()
    {
      // An empty buffer writes no metadata at all, not even the counts.
      if (_corrRawImages.Count == 0)
        return;
      // The first image decides whether the projection and sensor metadata are built.
      if (_corrRawImages[0] is IPanFrame<ushort>)
      {
        List<ProjectionMatrix>[] matrixList = null;
        List<float[]>[] sensorPoints = null;
        for (int i = 0; i < _corrRawImages.Count; i++)
        {
          IPanFrame<ushort> panFrame = _corrRawImages[i] as IPanFrame<ushort>;

          if (matrixList == null)
            matrixList = new List<ProjectionMatrix>[panFrame.TotalPartImages];

          if (sensorPoints == null)
            sensorPoints = new List<float[]>[panFrame.TotalPartImages];

          if (matrixList[panFrame.PartialImageNumber] == null)
            matrixList[panFrame.PartialImageNumber] = new List<ProjectionMatrix>();

          if (sensorPoints[panFrame.PartialImageNumber] == null)
            sensorPoints[panFrame.PartialImageNumber] = new List<float[]>();

          matrixList[panFrame.PartialImageNumber].Add(panFrame.ProjMat);
          double[] origin = panFrame.ProjMat.GetFocusPoint().ToArray();
          float[] p = new float[3];
          // Each sensor point is the focus point plus dist times the ray direction. For example,
          // focus (0,0,0) with direction (0,0,1) on a non-Ajat frame gives (0,0,524).
          float dist = (_corrRawImages[i] is IAjatFrame<ushort>) ? 497f : 524f;
          p[0] = (float)origin[0] + dist * panFrame.RayDirection.X;
          p[1] = (float)origin[1] + dist * panFrame.RayDirection.Y;
          p[2] = (float)origin[2] + dist * panFrame.RayDirection.Z;
          sensorPoints[panFrame.PartialImageNumber].Add(p);
        }
        SetMetaData("ProjectionMatrices", matrixList, false);
        SetMetaData("SensorPoints", sensorPoints, false);
        Logger.Debug("MatrixList and Sensor Points written to MetaData");
      }
      SetMetaData("XrayCountValid", true, false);
      SetMetaData("XrayImageCount", _corrRawImages.Count, false);
      Logger.Debug("XrayCountValid and XrayImageCount written to MetaData");
    }
  }
}
