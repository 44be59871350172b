using System;
using Evvovik.DataProcessing.Server.DPManager.StatusHandlerTypes;

namespace Evvovik.DataProcessing.Server.DPManager.StatusHandlerTypes
{
    /// <summary>The host's overall progress, a fraction from 0 to 1.</summary>
    public class OnTotalProgressEventArgs : EventArgs
    {
        public OnTotalProgressEventArgs(double progress)
        {
            Progress = progress;
        }

        public double Progress { get; private set; }
    }

    /// <summary>An error or warning reported by a component or by the host.</summary>
    public class OnErrorHandlerEventArgs : EventArgs
    {
        public OnErrorHandlerEventArgs(Exception exception, string additionalInformation)
        {
            Exception = exception;
            AdditionalInformation = additionalInformation;
        }

        public Exception Exception { get; private set; }

        public string AdditionalInformation { get; private set; }
    }
}

namespace Evvovik.DataProcessing.Server.DPManager
{
    /// <summary>A result that left the chain.</summary>
    public class DataAvailableEventArguments : EventArgs
    {
        public DataAvailableEventArguments(string uid, object dataObject, byte[] dataBytes)
        {
            UID = uid;
            DataObject = dataObject;
            DataBytes = dataBytes;
        }

        public string UID { get; private set; }

        public object DataObject { get; private set; }

        public byte[] DataBytes { get; private set; }
    }

    /// <summary>
    /// The events of a processing run.
    /// </summary>
    public interface IDPStatusHandler
    {
        event EventHandler AllInitialized;
        event EventHandler<OnTotalProgressEventArgs> TotalProgress;
        event EventHandler AllDataComplete;
        event EventHandler AllReleased;
        event EventHandler<OnErrorHandlerEventArgs> Error;
        event EventHandler<OnErrorHandlerEventArgs> Warning;
        event EventHandler<DataAvailableEventArguments> NewData;

        /// <summary>Drops the host's copy of a result.</summary>
        void DeleteDataObject(string uid);
    }
}
