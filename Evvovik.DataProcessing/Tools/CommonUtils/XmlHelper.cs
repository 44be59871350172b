using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Evvovik.DataProcessing.Tools.CommonUtils
{
    /// <summary>
    /// XML serialization of a type to and from UTF-8 blobs. An instance of a type derived from T
    /// that T does not name with XmlInclude is written with its own members under T's root
    /// element, so that it reads back as T.
    /// </summary>
    public static class XmlHelper<T>
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));
        private static readonly ConcurrentDictionary<Type, XmlSerializer> DerivedSerializers = new ConcurrentDictionary<Type, XmlSerializer>();

        public static byte[] SerializeToUtf8Blob(T value, bool indent)
        {
            using (var stream = new MemoryStream())
            {
                var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = indent };
                using (var writer = XmlWriter.Create(stream, settings))
                    SerializerFor(value).Serialize(writer, value);
                return stream.ToArray();
            }
        }

        public static T DeserializeFromBlob(byte[] blob)
        {
            using (var stream = new MemoryStream(blob))
                return (T)Serializer.Deserialize(stream);
        }

        private static XmlSerializer SerializerFor(T value)
        {
            Type type = value == null ? typeof(T) : value.GetType();
            if (type == typeof(T) || typeof(T).GetCustomAttributes(typeof(XmlIncludeAttribute), true).Cast<XmlIncludeAttribute>().Any(a => a.Type == type))
                return Serializer;
            return DerivedSerializers.GetOrAdd(type, t =>
            {
                var root = (XmlRootAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(XmlRootAttribute));
                return new XmlSerializer(t, new XmlRootAttribute(string.IsNullOrEmpty(root?.ElementName) ? typeof(T).Name : root.ElementName) { Namespace = root?.Namespace });
            });
        }
    }
}
