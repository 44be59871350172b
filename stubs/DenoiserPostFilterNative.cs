// Stand-in for the native denoiser post-filter and the smart pointer DenoiserPostFilterWrapper
// holds it by: a pointer to a native block that stands for the filter; the block given up by an
// exchange is freed. It filters nothing.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Evvovik.DataProcessing.Tools.Logging;

namespace Evvovik.DataProcessing.Plugins.DenoiserPostFilter
{
    internal sealed class DenoiserPostFilterNativePointer : IDisposable
    {
        private static readonly Logger Log = new Logger("DenoiserPostFilterNative");
        private long _native;

        /// <summary>Creates the native filter.</summary>
        public DenoiserPostFilterNativePointer()
        {
            _native = (long)Marshal.AllocHGlobal(IntPtr.Size);
            Log.Debug("denoiser post-filter created");
        }

        /// <summary>Holds the given pointer instead and frees the filter given up.</summary>
        public void InterlockedExchange(long native)
        {
            long previous = Interlocked.Exchange(ref _native, native);
            if (previous != 0 && previous != native)
            {
                Marshal.FreeHGlobal((IntPtr)previous);
                Log.Debug("denoiser post-filter freed");
            }
        }

        public void Dispose()
        {
            InterlockedExchange(0L);
        }
    }
}
