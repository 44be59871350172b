using System;
using System.Runtime.InteropServices;

namespace Evvovik.DataProcessing.Tools.DataLibManaged
{
    /// <summary>
    /// A GC handle that pins a managed array, kept as a plain value so that it can live in native
    /// memory next to the native structs pointing into the array.
    /// </summary>
    public struct GCHandleWrapper
    {
        private IntPtr _handle;

        /// <summary>Pins the array (releasing an earlier one) and returns the address of its data.</summary>
        public IntPtr Pin(Array target)
        {
            Free();
            var handle = GCHandle.Alloc(target, GCHandleType.Pinned);
            _handle = GCHandle.ToIntPtr(handle);
            return handle.AddrOfPinnedObject();
        }

        /// <summary>The pinned object, or null when nothing is pinned.</summary>
        public object Target
        {
            get { return _handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(_handle).Target; }
        }

        /// <summary>Releases the pin; nothing happens when nothing is pinned.</summary>
        public void Free()
        {
            if (_handle == IntPtr.Zero)
                return;
            GCHandle.FromIntPtr(_handle).Free();
            _handle = IntPtr.Zero;
        }
    }
}
