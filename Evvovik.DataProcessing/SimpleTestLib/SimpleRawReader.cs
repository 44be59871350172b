using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.TaskQueue;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SimpleTestLib
{
  /// <summary>
  /// A simple reader for a *.raw representation of images. The image parameters are taken from an
  /// XML configuration.
  /// </summary>
  /// <seealso cref="Base.ComponentTypes.BasicDPComponent{Base.DataTypes.BasicProjectionImage{ushort}}" />
  /// <seealso cref="Base.ComponentTypes.ICorrector" />
  [DPComponent(ComponentType = typeof(SimpleRawReader), ReqVersion = 1, OverwritesInput = false)]
  public class SimpleRawReader : BasicDPComponent<BasicProjectionImage<ushort>>, ICorrector
  {
    /// <summary>
    /// The parameters for the SimpleRawReader
    /// </summary>
    SimpleRawReaderParameter _params;

    /// <summary>
    /// Initializes the raw reader with the given configuration element.
    /// </summary>
    public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
    {
      // Base initialization runs first so Logger and the task queue exist before the parameters
      // are parsed below.
      base.Initialize(name, xmlConfig, globalMetaData);
      try
      {
        XmlSerializer serializer = new XmlSerializer(typeof(SimpleRawReaderParameter));
        // The config element itself is parsed as the "Params" root, so its name must match the
        // XmlRoot of SimpleRawReaderParameter.
        _params = (SimpleRawReaderParameter)serializer.Deserialize(xmlConfig.CreateReader());
      }
      catch (InvalidOperationException e)
      {
        // A malformed config does not stop initialization; processing continues with the default
        // 64 x 1510 size.
        Logger.Warn("Error during parameter deserialization for SimpleRawReader: {0}", e);
        // Allow the processing abort at some other validation position
        _params = new SimpleRawReaderParameter();
      }
      OnInitialized();
    }

    /// <summary>
    /// Processes a data objects, which is being casted to a byte array first.
    /// </summary>
    public override void ProcessDataObject(IDPComponent caller, object dataObject)
    {
      if (!(dataObject is byte[]))
      {
        Logger.Warn("data object is not of the type byte[], ignoring object");
        return;
      }
      // Conversion runs on the task queue, so ProcessDataObject returns at once and results arrive
      // through TaskComplete.
      TaskQ.Add(() => { return ProcessByteArray(dataObject as byte[]); });
    }

    protected override void TaskComplete(BasicProjectionImage<ushort> image)
    {
      // Each finished image is forwarded as it completes, not batched.
      ForwardDataObject(image);
    }

    // Simply copies the bytes from the given array into a ushort based representation
    private BasicProjectionImage<ushort> ProcessByteArray(byte[] byteData)
    {
      int width = _params.Width;
      int height = _params.Height;
      ushort[] data = new ushort[width * height];
      // Two bytes per pixel are copied, e.g. 64 x 1510 x 2 = 193,280 bytes; a shorter input makes
      // BlockCopy throw, and extra trailing bytes are ignored.
      Buffer.BlockCopy(byteData, 0, data, 0, width * height * 2);
      return new BasicProjectionImage<ushort>(width, height, data);
    }


    /// <summary>
    /// Reads the data for the given path and provides an image. 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="path">the path of the raw data.</param>
    /// <returns></returns>
    /// <exception cref="System.IO.IOException">exceptions are supposed to be handled
    /// in an extern component. Use Try-Catch in your client code.</exception>
    public static IGenericImage ReadData<T>(string path, int width, int height)
    {
      byte[] byteData = File.ReadAllBytes(path);
      T[] data = new T[width * height];
      // The byte count scales with the element size, e.g. 64 x 1510 float pixels read 386,560
      // bytes; T must be a primitive type for BlockCopy to accept the array.
      Buffer.BlockCopy(byteData, 0, data, 0, width * height * Marshal.SizeOf(typeof(T)));
      return new BasicImage<T>(width, height, data);
    }
  }
}
