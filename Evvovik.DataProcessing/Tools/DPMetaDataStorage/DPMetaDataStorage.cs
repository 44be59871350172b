using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Evvovik.DataProcessing.Tools.DPMetaDataStorage
{
    /// <summary>
    /// Versioned key/value store shared by the host and all components. Keys compare without
    /// regard to case; every set adds a version.
    /// </summary>
    public class DPMetaDataStorage
    {
        private readonly Dictionary<string, List<object>> _entries = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        /// <summary>Raised after a value has been stored, with its key.</summary>
        public event Action<string> MetaDataSet;

        /// <summary>Stores a new version of the key and returns its index.</summary>
        public int SetMetaData<T>(string key, T value, bool isGlobal = false)
        {
            int index;
            lock (_lock)
            {
                List<object> versions;
                if (!_entries.TryGetValue(key, out versions))
                    _entries[key] = versions = new List<object>();
                versions.Add(value);
                index = versions.Count - 1;
            }
            MetaDataSet?.Invoke(key);
            return index;
        }

        public bool ContainsKey(string key)
        {
            lock (_lock)
                return _entries.ContainsKey(key);
        }

        /// <summary>
        /// Reads version <paramref name="index"/> of the key (the newest for -1), converted to T;
        /// the default when the key or version is absent.
        /// </summary>
        public T GetMetaData<T>(string key, int index = -1, T defaultValue = default(T))
        {
            object value;
            return TryGet(key, index, out value) ? Convert<T>(value) : defaultValue;
        }

        /// <summary>
        /// Waits for the key to be set and reads its newest version; a timeout (in ms) ends the
        /// wait with a TimeoutException, the token with an OperationCanceledException.
        /// </summary>
        public async Task<T> GetMetaDataAsync<T>(string key, CancellationToken token, int timeoutMs = Timeout.Infinite)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<string> handler = k =>
            {
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                    tcs.TrySetResult(true);
            };
            MetaDataSet += handler;
            try
            {
                if (!ContainsKey(key))
                {
                    using (token.Register(() => tcs.TrySetCanceled()))
                    {
                        var finished = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs, token)).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        if (finished != tcs.Task)
                            throw new TimeoutException(string.Format("Metadata '{0}' not set within {1} ms", key, timeoutMs));
                    }
                }
                return GetMetaData<T>(key);
            }
            finally
            {
                MetaDataSet -= handler;
            }
        }

        private bool TryGet(string key, int index, out object value)
        {
            lock (_lock)
            {
                List<object> versions;
                value = null;
                if (key == null || !_entries.TryGetValue(key, out versions))
                    return false;
                if (index < 0)
                    index = versions.Count - 1;
                if (index >= versions.Count)
                    return false;
                value = versions[index];
                return true;
            }
        }

        /// <summary>
        /// Converts a stored value: strings and byte[] become primitives with the invariant
        /// culture, other types by XML deserialization.
        /// </summary>
        private static T Convert<T>(object value)
        {
            if (value == null || value is T)
                return (T)value;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            var bytes = value as byte[];
            var text = value as string ?? (bytes != null ? Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF') : null);
            if (text == null)
                return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            if (target == typeof(string))
                return (T)(object)text;
            if (target.IsEnum)
                return (T)Enum.Parse(target, text.Trim(), true);
            if (target.IsPrimitive || target == typeof(decimal))
                return (T)System.Convert.ChangeType(text.Trim(), target, CultureInfo.InvariantCulture);
            using (var reader = new StringReader(text))
                return (T)new XmlSerializer(target).Deserialize(reader);
        }
    }
}
