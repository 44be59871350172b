using System;
using System.Xml.Serialization;

namespace SimpleTestLib
{
  /// <summary>
  /// Models a parameter object for the SimpleRawReader
  /// </summary>
  [Serializable]
  [XmlRoot(ElementName = "Params")]
  public class SimpleRawReaderParameter
  {
    /// <summary>
    /// These defaults apply whenever the config omits Width or Height or fails to parse.
    /// </summary>
    public SimpleRawReaderParameter()
    {
      Width = 64;
      Height = 1510;
    }
    public int Width { get; set; }
    public int Height { get; set; }
  }
}
