/*
 * Processes accepted objects asynchronously on a task queue that each Initialize creates with the
 * component's current cancellation token. ProcessDataObject filters each object: Process runs a
 * one-time InitAction and then queues ProcessDataObjectAction, whose result the queue passes to
 * TaskComplete. Ignore forwards the object unchanged, and Drop discards it because no case handles
 * it. Once every predecessor has completed, FinishProcessing waits for the queue and forwards
 * completion before the host is told.
 */
using System;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.TaskQueue;

namespace Evvovik.DataProcessing.Base.ComponentTypes
{
    /// <summary>
    /// A component that processes accepted objects on a task queue; each task's result of type
    /// T goes to <see cref="TaskComplete"/>.
    /// </summary>
    public abstract class BasicDPComponent<T> : BasicDPComponent
    {
        private readonly object _initLock = new object();
        private bool _initDone;
        private TaskQueue<T> _taskQ;

        protected TaskQueue<T> TaskQ
        {
            // Creates the queue if TaskQ is used before Initialize has run.
            get { return _taskQ ?? (_taskQ = new TaskQueue<T>(TaskComplete, GetCancellationToken())); }
        }

        public override void Initialize(string name, System.Xml.Linq.XElement xmlConfig, Tools.DPMetaDataStorage.DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            // Resetting the flag lets InitAction run again for the first object after a
            // re-initialization, and the new queue takes the token that the base may have renewed
            // after a cancel.
            _initDone = false;
            _taskQ = new TaskQueue<T>(TaskComplete, GetCancellationToken());
        }

        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            switch (FilterDataObject(dataObject))
            {
                case FilterDataObjectResultType.Process:
                    lock (_initLock)
                    {
                        if (!_initDone)
                        {
                            // The flag is set before InitAction runs, so a false result drops only
                            // that first object; later objects are queued without calling
                            // InitAction again.
                            _initDone = true;
                            if (!InitAction(dataObject))
                                return;
                        }
                    }
                    TaskQ.Add(() => ProcessDataObjectAction(dataObject));
                    break;
                case FilterDataObjectResultType.Ignore:
                    ForwardDataObject(dataObject);
                    break;
            }
        }

        public override void DataComplete(IDPComponent caller)
        {
            if (IncrementDataCompleteAndCheckAllCompleted())
            {
                // The host hears completion only after the queued tasks have finished and the
                // successors have been told.
                FinishProcessing();
                OnDataCompleted();
            }
        }

        /// <summary>Default: every object is processed.</summary>
        protected virtual FilterDataObjectResultType FilterDataObject(object dataObject)
        {
            return FilterDataObjectResultType.Process;
        }

        /// <summary>Runs once before the first processed object; false drops that object.</summary>
        protected virtual bool InitAction(object dataObject)
        {
            return true;
        }

        protected virtual T ProcessDataObjectAction(object dataObject)
        {
            return default(T);
        }

        protected abstract void TaskComplete(T argument);

        /// <summary>Default: waits for the queue, then passes completion on.</summary>
        protected virtual void FinishProcessing()
        {
            try
            {
                TaskQ.WaitForFinish();
            }
            catch (AggregateException exc)
            {
                // Failures of queued tasks are reported here, and completion is still forwarded.
                OnError(exc, LogLevel.Error, GetTranslator().GENERAL_INTERNALERROR);
            }
            ForwardDataComplete();
        }
    }
}
