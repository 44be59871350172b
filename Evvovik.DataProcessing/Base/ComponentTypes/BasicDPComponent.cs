using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.Logging;
using Evvovik.DataProcessing.Tools.Translation;

namespace Evvovik.DataProcessing.Base.ComponentTypes
{
    /// <summary>
    /// What a component reports to the host that joined it into a chain.
    /// </summary>
    internal interface IDPComponentHost
    {
        void OnInitialized(BasicDPComponent component);
        void OnDataCompleted(BasicDPComponent component);
        void OnProgress(BasicDPComponent component, double fraction);
        void OnError(BasicDPComponent component, Exception exception, LogLevel level, string text);
        void OnOutput(BasicDPComponent component, object dataObject);
        void OnDataAvailable(BasicDPComponent component, byte[] data, DataObjectResultType type);
        void ForwardDataComplete(BasicDPComponent component);
    }

    /// <summary>
    /// Base class of all data processing components: naming, logging, metadata, successors,
    /// completion counting and the events the host listens to.
    /// </summary>
    public abstract class BasicDPComponent : IDPComponent, IDisposable
    {
        private ILogger _logger;
        private DPMetaDataStorage _metaData;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private int _dataCompleteCount;

        internal IDPComponentHost Host;
        internal readonly List<IDPComponent> NextComponents = new List<IDPComponent>();
        internal int PredecessorCount = 1;

        public string Name { get; private set; }

        /// <summary>The logger of this component, named after it.</summary>
        public ILogger Logger
        {
            get { return _logger ?? (_logger = new Logger(Name ?? GetType().Name)); }
        }

        /// <summary>The metadata store shared by the host and all components.</summary>
        public DPMetaDataStorage GlobalMetaData
        {
            get { return _metaData ?? (_metaData = new DPMetaDataStorage()); }
        }

        public virtual void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            Name = name;
            _logger = new Logger(name ?? GetType().Name);
            _metaData = globalMetaData;
            _dataCompleteCount = 0;
            if (_cts.IsCancellationRequested)
                _cts = new CancellationTokenSource();
        }

        /// <summary>Default: the object is passed on unchanged.</summary>
        public virtual void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            ForwardDataObject(dataObject);
        }

        /// <summary>Default: once every predecessor has completed, completion is passed on.</summary>
        public virtual void DataComplete(IDPComponent caller)
        {
            if (IncrementDataCompleteAndCheckAllCompleted())
            {
                ForwardDataComplete();
                OnDataCompleted();
            }
        }

        public virtual void Release()
        {
        }

        public virtual void Stop()
        {
            CancelProcessing();
            OnStopped();
        }

        internal void CancelProcessing()
        {
            _cts.Cancel();
        }

        #region Events towards the host

        protected virtual void OnInitialized()
        {
            Logger.Debug("Initialized");
            Host?.OnInitialized(this);
        }

        protected virtual void OnDataCompleted()
        {
            Logger.Debug("Data completed");
            Host?.OnDataCompleted(this);
        }

        protected virtual void OnReleased()
        {
            Logger.Debug("Released");
        }

        protected virtual void OnStopped()
        {
            Logger.Debug("Stopped");
        }

        /// <summary>Reports progress as a fraction from 0 to 1.</summary>
        protected void OnProgress(double fraction)
        {
            Host?.OnProgress(this, fraction);
        }

        /// <summary>Reports progress as done of total.</summary>
        protected void OnProgress(int done, int total)
        {
            OnProgress(total > 0 ? (double)done / total : 0d);
        }

        /// <summary>Logs an error; Error and Fatal raise the host's Error event, Warn its Warning event.</summary>
        protected void OnError(Exception exception, LogLevel level, string text)
        {
            Logger.Log(level, "{0}: {1}", text, exception);
            Host?.OnError(this, exception, level, text);
        }

        /// <summary>Makes a data blob available to the host (a sink's output).</summary>
        protected void OnDataAvailable(byte[] data, DataObjectResultType type)
        {
            Host?.OnDataAvailable(this, data, type);
        }

        #endregion

        #region Chain

        /// <summary>Hands an object to the successors; an end component hands it to the host.</summary>
        protected void ForwardDataObject(object dataObject)
        {
            if (NextComponents.Count == 0)
            {
                Host?.OnOutput(this, dataObject);
                return;
            }
            foreach (var next in NextComponents)
                next.ProcessDataObject(this, dataObject);
        }

        /// <summary>Passes completion on to the successors.</summary>
        protected void ForwardDataComplete()
        {
            if (Host != null)
                Host.ForwardDataComplete(this);
            else
                foreach (var next in NextComponents)
                    next.DataComplete(this);
        }

        protected IList<IDPComponent> GetNextComponents()
        {
            return NextComponents.AsReadOnly();
        }

        /// <summary>Counts one completion; true once every predecessor has completed.</summary>
        protected bool IncrementDataCompleteAndCheckAllCompleted()
        {
            return Interlocked.Increment(ref _dataCompleteCount) == PredecessorCount;
        }

        #endregion

        #region Metadata, parameters, helpers

        protected int SetMetaData<TValue>(string key, TValue value, bool isGlobal = false)
        {
            return GlobalMetaData.SetMetaData(key, value, isGlobal);
        }

        protected TValue GetMetaData<TValue>(string key, int index = -1, TValue defaultValue = default(TValue))
        {
            return GlobalMetaData.GetMetaData(key, index, defaultValue);
        }

        protected Task<TValue> GetMetaDataAsync<TValue>(string key, CancellationToken token, int timeoutMs = Timeout.Infinite)
        {
            return GlobalMetaData.GetMetaDataAsync<TValue>(key, token, timeoutMs);
        }

        protected CancellationToken GetCancellationToken()
        {
            return _cts.Token;
        }

        protected Translator GetTranslator()
        {
            return Translator.Instance;
        }

        /// <summary>
        /// Reads the component's Params element. With useDefaultsOnError a document that does not
        /// deserialize gives the parameter class's defaults (logged as a warning).
        /// </summary>
        protected TParams DeserializeParams<TParams>(XElement xmlConfig, bool useDefaultsOnError = false) where TParams : new()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(TParams), new XmlRootAttribute(xmlConfig.Name.LocalName));
                using (var reader = xmlConfig.CreateReader())
                    return (TParams)serializer.Deserialize(reader);
            }
            catch (InvalidOperationException exc)
            {
                if (!useDefaultsOnError)
                    throw;
                Logger.Warn("Error during parameter deserialization for {0}: {1}", Name, exc);
                return new TParams();
            }
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                _cts.Dispose();
        }
    }
}
