using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SimpleTestLib
{
  /// <summary>
  /// A simple writer for a *.raw representation of images.
  /// </summary>
  /// <seealso cref="Base.ComponentTypes.BasicDPComponent" />
  /// <seealso cref="Base.ComponentTypes.IDataSink" />
  [DPComponent(ReqVersion = 1, ComponentType = typeof(SimpleRawWriter), OverwritesInput = false)]
  public class SimpleRawWriter : BasicDPComponent, IDataSink
  {
    /// <summary>
    /// Initializes this instance.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="xmlConfig">The XML configuration.</param>
    /// <param name="globalMetaData">The global meta data.</param>
    public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
    {
      base.Initialize(name, xmlConfig, globalMetaData);
      OnInitialized();
    }

    /// <summary>
    /// Informs this data processing component, that all data have been processed.
    /// Every component that calls this method indicates that he has nothing more to process. The method will call
    /// the forward version in order to send out the termination event to its successors.
    /// </summary>
    /// <remarks>
    /// In this example the actual data forwarding has been deactivated since it does not have any value for this instance.
    /// Instead the OnDataAvailable event is being called which is used by the IDataSink derivation. 
    /// </remarks>
    public override void DataComplete(IDPComponent caller)
    {
      // Completion runs on a separate task, so DataComplete returns before successors are
      // notified.
      Task task = new Task(() =>
      {
        // The one-second delay runs before successors hear of completion, giving earlier
        // OnDataAvailable handlers time to finish.
        Thread.Sleep(1000);
        // Successors get DataComplete before this component raises its own completion event.
        foreach (IDPComponent component in GetNextComponents())
          component.DataComplete(this);
        OnDataCompleted();
      });
      task.Start();
    }

    /// <summary>
    /// Notifies the component that its processing has terminated.
    /// </summary>
    public override void Release()
    {
      OnReleased();
    }

    /// <summary>
    /// Notifies the component that its actions have to be canceled and all its events closed.
    /// </summary>
    public override void Stop()
    {
      OnStopped();
    }

    /// <summary>
    /// Processes the data object.
    /// </summary>
    public override void ProcessDataObject(IDPComponent caller, object dataObject)
    {
      if (dataObject is byte[])
      {
        // Byte arrays are handed to the sink unchanged.
        OnDataAvailable(dataObject as byte[], DataObjectResultType.Updated);

        // Progress is reported as 1.0 for every object, so it marks a finished object rather than
        // an overall fraction.
        OnProgress(1.0);
      }
      else if (dataObject is IImage<ushort>)
      {
        IImage<ushort> image = dataObject as IImage<ushort>;
        // Images are raised as their raw byte data, so sink handlers always receive byte arrays.
        OnDataAvailable(image.GetDataAsByteArray(), DataObjectResultType.Updated);
        OnProgress(1.0);
      }
      else
        this.Logger.Info("Unknown format");
    }
  }
}
