using System;
using System.Collections.Concurrent;

namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// A data object passed between data-processing components. It keeps, per metadata key, the
    /// index of the metadata version that belongs to it. Keys compare case-insensitively.
    /// </summary>
    public interface IDPDataObject
    {
        /// <summary>
        /// Returns the metadata version index stored for the key, or -1 when there is none.
        /// </summary>
        int GetMetaDataIndex(string key);

        /// <summary>
        /// Stores the metadata version index for the key, replacing an earlier one.
        /// </summary>
        void SetMetaDataIndex(string key, int index);

        /// <summary>
        /// Returns the raw data of the object as bytes.
        /// </summary>
        byte[] GetDataAsByteArray();
    }

    /// <summary>
    /// Base class of the data objects: holds the thread-safe key to metadata index table.
    /// </summary>
    public abstract class BasicDPDataObject : IDPDataObject
    {
        private readonly ConcurrentDictionary<string, int> _metaDataIndices =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        protected BasicDPDataObject()
        {
        }

        /// <summary>
        /// Copies the metadata indices of the source object.
        /// </summary>
        protected BasicDPDataObject(IDPDataObject source)
        {
            CopyMetaDataIndices(source);
        }

        public int GetMetaDataIndex(string key)
        {
            int index;
            return key != null && _metaDataIndices.TryGetValue(key, out index) ? index : -1;
        }

        public void SetMetaDataIndex(string key, int index)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            _metaDataIndices[key] = index;
        }

        public abstract byte[] GetDataAsByteArray();

        /// <summary>
        /// Copies all metadata indices of the source, when it is a <see cref="BasicDPDataObject"/>.
        /// </summary>
        protected internal void CopyMetaDataIndices(IDPDataObject source)
        {
            var basic = source as BasicDPDataObject;
            if (basic == null || ReferenceEquals(basic, this))
                return;
            foreach (var entry in basic._metaDataIndices)
                _metaDataIndices[entry.Key] = entry.Value;
        }

        /// <summary>
        /// Copies a primitive array into a new byte array; a null array gives an empty one.
        /// </summary>
        internal static byte[] ToByteArray(Array data)
        {
            if (data == null)
                return new byte[0];
            var bytes = new byte[Buffer.ByteLength(data)];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
