/*
 * Hosts one processing chain. Initialize parses the order's chain, builds its nodes, wires each
 * BasicDPComponent to this host and to its successors, then initializes the components in
 * chain-file order. Input enters through ProcessDataObject or ProcessDataPackage and goes to the
 * start components, with images passing through a reorderer so that they arrive in index order.
 * Components report back through IDPComponentHost: completion is passed on once per link, outputs
 * are stored under generated UIDs and announced by NewData, and progress and errors become events.
 * Shared completion state is guarded by one lock, and Initialize must run before images are sent,
 * because the reorderer is created there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Server.DPManager.StatusHandlerTypes;
using Evvovik.DataProcessing.Tools.Logging;
using Evvovik.DataProcessing.Tools.Reorderer;
using MetaDataStorage = Evvovik.DataProcessing.Tools.DPMetaDataStorage.DPMetaDataStorage;

namespace Evvovik.DataProcessing.Server.DPManager
{
    /// <summary>
    /// The host of a processing chain: builds it from a chain file, initializes its components,
    /// feeds them the input, passes completion along, collects their results and reports status.
    /// </summary>
    public class DPManager : IDPStatusHandler, IDPComponentHost
    {
        private readonly bool _releaseOnError;
        private readonly bool _catchComponentExceptions;
        private readonly ILogger _logger = new Logger("DPManager");
        private readonly ConcurrentDictionary<string, object> _results = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Last reported fraction per component, clamped to 0..1; read by OnProgress for the
        /// average.
        /// </summary>
        private readonly ConcurrentDictionary<BasicDPComponent, double> _progress = new ConcurrentDictionary<BasicDPComponent, double>();
        /// <summary>
        /// Components that reported initialization; guarded by _lock.
        /// </summary>
        private readonly HashSet<BasicDPComponent> _initialized = new HashSet<BasicDPComponent>();
        private readonly HashSet<BasicDPComponent> _completed = new HashSet<BasicDPComponent>();
        /// <summary>
        /// Sender/successor pairs that have already been given DataComplete; guarded by _lock.
        /// </summary>
        private readonly HashSet<Tuple<IDPComponent, IDPComponent>> _completionsPassed = new HashSet<Tuple<IDPComponent, IDPComponent>>();
        private readonly object _lock = new object();
        private List<ChainNode> _nodes = new List<ChainNode>();
        private List<IDPComponent> _starts = new List<IDPComponent>();
        private Reorderer<object> _reorderer;
        /// <summary>
        /// Counter behind the sequence numbers in result UIDs; incremented with Interlocked.
        /// </summary>
        private int _resultCount;

        /// <param name="releaseOnError">Release the chain by itself after an Error event.</param>
        /// <param name="catchComponentExceptions">Report exceptions thrown by component calls as Error
        /// events instead of passing them to the caller.</param>
        public DPManager(bool releaseOnError, bool catchComponentExceptions)
        {
            _releaseOnError = releaseOnError;
            _catchComponentExceptions = catchComponentExceptions;
            // Reordering is on unless a caller turns it off.
            ImageReorderActive = true;
            ChainBuilder = new ChainBuilder();
            GlobalMetaData = new MetaDataStorage();
            RessourceChecker = new RessourceChecker();
        }

        public event EventHandler AllInitialized;
        public event EventHandler<OnTotalProgressEventArgs> TotalProgress;
        public event EventHandler AllDataComplete;
        public event EventHandler AllReleased;
        public event EventHandler<OnErrorHandlerEventArgs> Error;
        public event EventHandler<OnErrorHandlerEventArgs> Warning;
        public event EventHandler<DataAvailableEventArguments> NewData;

        /// <summary>Objects with an index reach the chain starts in index order.</summary>
        public bool ImageReorderActive { get; set; }

        public ChainBuilder ChainBuilder { get; private set; }

        public MetaDataStorage GlobalMetaData { get; private set; }

        public RessourceChecker RessourceChecker { get; private set; }

        /// <summary>
        /// The manager is its own status handler, so subscribers attach to this object's events.
        /// </summary>
        public IDPStatusHandler GetStatusHandler()
        {
            return this;
        }

        /// <summary>Builds the order's chain and initializes every component.</summary>
        public void Initialize(DPFileOrder order)
        {
            // With catchComponentExceptions set, a failure anywhere in building or initializing
            // becomes an Error event rather than an exception.
            Guard(() =>
            {
                // Low disk space is only a Warning, so initialization goes on.
                var lowSpace = RessourceChecker.CheckDiskSpace(GlobalMetaData.GetMetaData<string>("baseDirectory"));
                if (lowSpace != null)
                    RaiseError(Warning, new IOException(lowSpace), "Disk space");
                var chain = order.ChainIsXml ? XDocument.Parse(order.Chain) : XDocument.Load(order.Chain);
                _nodes = ChainBuilder.Build(chain);
                // Starts are the nodes no Next attribute names. Example: A→B, B→C gives starts
                // [A]. If every node is named as a successor, there are no starts and input
                // reaches nothing.
                _starts = _nodes.Where(n => _nodes.All(o => !o.Next.Contains(n.Name))).Select(n => n.Component).ToList();
                // Images are released in order of IGenericImage.Index, and each released image
                // goes to the starts.
                _reorderer = new Reorderer<object>(o => ((IGenericImage)o).Index);
                _reorderer.Dequeued += SendToStarts;
                foreach (var node in _nodes)
                {
                    // Only BasicDPComponent instances get a host and successors; other components
                    // are just initialized.
                    var component = node.Component as BasicDPComponent;
                    if (component == null)
                        continue;
                    component.Host = this;
                    // Build has already checked every Next name, so First finds a node.
                    component.NextComponents.AddRange(node.Next.Select(n => _nodes.First(o => o.Name == n).Component));
                    // Counts the nodes that name this one. Example: C named by A and B gets 2; a
                    // start gets 1, with the host as its one feeder.
                    component.PredecessorCount = Math.Max(1, _nodes.Count(o => o.Next.Contains(node.Name)));
                }
                _logger.Info("Chain {0}: {1} components", order.UID, _nodes.Count);
                // Runs after all wiring, so every component sees its successors in place when it
                // initializes.
                foreach (var node in _nodes)
                    node.Component.Initialize(node.Name, node.Params, GlobalMetaData);
            });
        }

        /// <summary>Sends an object to the chain starts.</summary>
        public void ProcessDataObject(object dataObject)
        {
            Guard(() =>
            {
                // Images are held until their index is next; anything else goes straight to the
                // starts with a null sender.
                if (ImageReorderActive && dataObject is IGenericImage)
                    _reorderer.Add(dataObject);
                else
                    SendToStarts(dataObject);
            });
        }

        /// <summary>Sends a package's bytes to the chain starts; its metadata, if any, is set globally first.</summary>
        public void ProcessDataPackage(byte[] data, PackageType type, IDictionary<string, object> packageMetaData)
        {
            // Metadata is stored before the data is sent, so components can read it while they
            // process the bytes.
            if (packageMetaData != null)
                foreach (var entry in packageMetaData)
                    GlobalMetaData.SetMetaData(entry.Key, entry.Value, true);
            // A byte[] is not an IGenericImage, so it skips the reorderer.
            ProcessDataObject(data);
        }

        /// <summary>Tells the chain starts that all input has been sent.</summary>
        public void DataComplete()
        {
            Guard(() =>
            {
                // Flushes images still held, so the starts receive them before completion.
                _reorderer?.ForceDequeue();
                foreach (var start in _starts)
                    start.DataComplete(null);
            });
        }

        /// <summary>Cancels the components' work and calls Stop on each.</summary>
        public Task Stop()
        {
            // Runs on the thread pool; the returned task ends after every component has been
            // handled in chain order.
            return Task.Run(() =>
            {
                foreach (var component in _nodes.Select(n => n.Component))
                {
                    (component as BasicDPComponent)?.CancelProcessing();
                    // Each Stop is guarded separately, so with caught exceptions one failure does
                    // not skip the rest.
                    Guard(component.Stop);
                }
            });
        }

        /// <summary>Releases the components in the background; AllReleased follows.</summary>
        public void Release()
        {
            // Fire-and-forget: the caller learns of completion only through AllReleased.
            Task.Run(() => ReleaseBlocking());
        }

        /// <summary>Releases the components; AllReleased is raised before it returns.</summary>
        public void ReleaseBlocking()
        {
            // Each component is released and then disposed if it is IDisposable.
            foreach (var component in _nodes.Select(n => n.Component))
            {
                Guard(component.Release);
                (component as IDisposable)?.Dispose();
            }
            // Emptying the lists leaves later Stop or Release calls with nothing to work on.
            _nodes = new List<ChainNode>();
            _starts = new List<IDPComponent>();
            AllReleased?.Invoke(this, EventArgs.Empty);
        }

        public void DeleteDataObject(string uid)
        {
            object removed;
            // An unknown uid is ignored.
            _results.TryRemove(uid, out removed);
        }

        private void SendToStarts(object dataObject)
        {
            foreach (var start in _starts)
                start.ProcessDataObject(null, dataObject);
        }

        /// <summary>Runs a component call; its exception becomes an Error event unless it is to be thrown.</summary>
        private void Guard(Action action)
        {
            // The exception filter decides before unwinding, so with catching off the exception
            // reaches the caller unchanged.
            try
            {
                action();
            }
            catch (Exception exc) when (_catchComponentExceptions)
            {
                _logger.Error("{0}", exc);
                RaiseError(Error, exc, exc.Message);
            }
        }

        private void RaiseError(EventHandler<OnErrorHandlerEventArgs> handler, Exception exception, string text)
        {
            handler?.Invoke(this, new OnErrorHandlerEventArgs(exception, text));
            // The release runs in the background and follows only when the handler passed is the
            // Error delegate and releaseOnError is set.
            if (handler == Error && _releaseOnError)
                Release();
        }

        #region IDPComponentHost

        void IDPComponentHost.OnInitialized(BasicDPComponent component)
        {
            bool all;
            // HashSet.Add returns false for a repeated report, so AllInitialized fires once, for
            // the report that makes the count equal the node count, and outside the lock.
            lock (_lock)
                all = _initialized.Add(component) && _initialized.Count == _nodes.Count;
            if (all)
                AllInitialized?.Invoke(this, EventArgs.Empty);
        }

        void IDPComponentHost.OnDataCompleted(BasicDPComponent component)
        {
            bool first, all;
            lock (_lock)
            {
                // Only a component's first completion counts; repeats return at once.
                first = _completed.Add(component);
                all = first && _completed.Count == _nodes.Count;
            }
            if (!first)
                return;
            ((IDPComponentHost)this).ForwardDataComplete(component);
            if (all)
                AllDataComplete?.Invoke(this, EventArgs.Empty);
        }

        void IDPComponentHost.ForwardDataComplete(BasicDPComponent component)
        {
            foreach (var next in component.NextComponents)
            {
                bool first;
                // Each link is passed on at most once, even if a component forwards completion
                // itself and also reports it.
                lock (_lock)
                    first = _completionsPassed.Add(Tuple.Create((IDPComponent)component, next));
                if (first)
                    Guard(() => next.DataComplete(component));
            }
        }

        void IDPComponentHost.OnProgress(BasicDPComponent component, double fraction)
        {
            _progress[component] = Math.Max(0d, Math.Min(1d, fraction));
            // A plain average over all nodes, with silent components counting as 0. Example: four
            // nodes reporting 1.0 and 0.5 give 0.375.
            var total = _nodes.Count == 0 ? 0d : _progress.Values.Sum() / _nodes.Count;
            TotalProgress?.Invoke(this, new OnTotalProgressEventArgs(total));
        }

        void IDPComponentHost.OnError(BasicDPComponent component, Exception exception, LogLevel level, string text)
        {
            // Error and above may trigger release, Warn gives a Warning, and lower levels are
            // dropped.
            if (level >= LogLevel.Error)
                RaiseError(Error, exception, component.Name + ": " + text);
            else if (level == LogLevel.Warn)
                RaiseError(Warning, exception, component.Name + ": " + text);
        }

        void IDPComponentHost.OnOutput(BasicDPComponent component, object dataObject)
        {
            var record = (dataObject as BasicResult<byte[]>)?.Data;
            // XML is recognized by '<' as the first byte, or as the fourth byte, as after a
            // three-byte UTF-8 byte order mark.
            if (record != null && record.Length > 0 && (record[0] == '<' || (record.Length > 3 && record[3] == '<')))
            {
                PublishResult("XMLDocument", dataObject, record, ".xml");
                return;
            }
            var typeName = dataObject.GetType().Name;
            // Drops the generic arity suffix: "BasicResult`1" becomes "BasicResult".
            var name = typeName.Contains('`') ? typeName.Substring(0, typeName.IndexOf('`')) : typeName;
            if (dataObject is IGenericImage && !name.Contains("Image"))
                name += "Image";
            // Bytes are taken, in order, from the byte[] itself, the BasicResult data,
            // IDPDataObject, and finally the UTF-8 text of ToString.
            var bytes = dataObject as byte[] ?? record ?? (dataObject as IDPDataObject)?.GetDataAsByteArray()
                ?? System.Text.Encoding.UTF8.GetBytes(dataObject.ToString());
            PublishResult(name, dataObject, bytes, ".raw");
        }

        void IDPComponentHost.OnDataAvailable(BasicDPComponent component, byte[] data, DataObjectResultType type)
        {
            ((IDPComponentHost)this).OnOutput(component, data);
        }

        private void PublishResult(string name, object dataObject, byte[] bytes, string extension)
        {
            // Example: the third result overall, a BasicResult, becomes "BasicResult_0003.raw"; D4
            // pads to four digits and grows past 9999.
            var uid = string.Format("{0}_{1:D4}{2}", name, Interlocked.Increment(ref _resultCount), extension);
            // The object is kept until DeleteDataObject removes it.
            _results[uid] = dataObject;
            NewData?.Invoke(this, new DataAvailableEventArguments(uid, dataObject, bytes));
        }

        #endregion
    }
}
