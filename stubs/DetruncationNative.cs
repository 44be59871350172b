// Stand-in for the native detruncation algorithm that DetruncationWrapper holds: it is created
// and released, and detruncates nothing.
using System;
using Evvovik.DataProcessing.Tools.Logging;

namespace Evvovik.DataProcessing.Algorithms.Interop.Detruncation
{
    internal sealed class DetruncationNative : IDisposable
    {
        private static readonly Logger Log = new Logger("DetruncationNative");

        public DetruncationNative()
        {
            Log.Debug("detruncation created");
        }

        void IDisposable.Dispose()
        {
            Log.Debug("detruncation released");
        }
    }
}
