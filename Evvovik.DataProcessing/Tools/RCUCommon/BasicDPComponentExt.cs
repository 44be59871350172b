using System.Threading;
using System.Threading.Tasks;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.ComponentTypes;

namespace Evvovik.DataProcessing.Tools.RCUCommon
{
    /// <summary>
    /// Inputs that several components read from the shared metadata.
    /// </summary>
    public static partial class BasicDPComponentExt
    {
        /// <summary>Metadata key of the recording begin XML.</summary>
        public const string RecordingBeginKey = "RecordingDataBeginV2Blob";

        /// <summary>The recording begin, or null when it has not been set.</summary>
        public static RecordingBeginV2 GetRecordingBeginV2(this BasicDPComponent component)
        {
            return component.GlobalMetaData.GetMetaData<RecordingBeginV2>(RecordingBeginKey);
        }

        /// <summary>Waits for the recording begin (timeout in ms; the token ends the wait).</summary>
        public static Task<RecordingBeginV2> GetRecordingBeginV2Async(this BasicDPComponent component, CancellationToken token, int timeoutMs = Timeout.Infinite)
        {
            return component.GlobalMetaData.GetMetaDataAsync<RecordingBeginV2>(RecordingBeginKey, token, timeoutMs);
        }
    }
}
