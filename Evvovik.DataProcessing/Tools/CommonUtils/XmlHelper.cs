using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Evvovik.DataProcessing.Tools.CommonUtils
{
    /// <summary>
    /// XML serialization of a type to and from UTF-8 blobs.
    /// </summary>
    public static class XmlHelper<T>
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        public static byte[] SerializeToUtf8Blob(T value, bool indent)
        {
            using (var stream = new MemoryStream())
            {
                var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = indent };
                using (var writer = XmlWriter.Create(stream, settings))
                    Serializer.Serialize(writer, value);
                return stream.ToArray();
            }
        }

        public static T DeserializeFromBlob(byte[] blob)
        {
            using (var stream = new MemoryStream(blob))
                return (T)Serializer.Deserialize(stream);
        }
    }
}
