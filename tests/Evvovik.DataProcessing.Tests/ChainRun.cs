/*
 * Drives a chain from start to finish for tests. The constructor hooks the status events, stores
 * the global metadata, initializes the manager from the chain XML and blocks until initialization
 * is done. Run then feeds the inputs, signals completion, waits, releases and waits for the
 * release. The initialization wait and the completion wait share one event, and an error also sets
 * it, so either wait also ends at the first error, which is kept in Errors.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Evvovik.DataProcessing.Server.DPManager;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>
    /// Runs a chain through DPManager as DPRunner does, and keeps what came out.
    /// </summary>
    public sealed class ChainRun
    {
        public readonly DPManager Manager = new DPManager(false, true);
        public readonly List<DataAvailableEventArguments> Results = new List<DataAvailableEventArguments>();
        public readonly List<string> Errors = new List<string>();
        private readonly AutoResetEvent _step = new AutoResetEvent(false);
        private readonly ManualResetEventSlim _released = new ManualResetEventSlim(false);

        public ChainRun(string chainXml, params (string Key, object Value)[] meta)
        {
            var status = Manager.GetStatusHandler();
            status.AllInitialized += (s, e) => _step.Set();
            status.AllDataComplete += (s, e) => _step.Set();
            status.AllReleased += (s, e) => _released.Set();
            status.Error += (s, e) => { lock (Errors) Errors.Add(e.AdditionalInformation + ": " + e.Exception); _step.Set(); };
            status.NewData += (s, d) => { lock (Results) Results.Add(d); };
            // The metadata goes in before Initialize, so it is already in the store when the
            // components initialize.
            foreach (var (key, value) in meta)
                Manager.GlobalMetaData.SetMetaData(key, value, true);
            Manager.Initialize(new DPFileOrder("test", chainXml, true));
            Wait("initialization");
        }

        /// <summary>Sends the objects, then completion, waits for the end and releases.</summary>
        public ChainRun Run(params object[] inputs)
        {
            foreach (var input in inputs)
            {
                // Byte arrays go in as raw packages of type InputV1, and every other object goes
                // in as a data object.
                if (input is byte[] bytes)
                    Manager.ProcessDataPackage(bytes, PackageType.InputV1, null);
                else
                    Manager.ProcessDataObject(input);
            }
            Manager.DataComplete();
            Wait("completion");
            Manager.Release();
            // Release has its own event, so a step signal left over from an error cannot end this
            // wait early.
            if (!_released.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("release");
            // Returning this lets a test construct a run and call Run in one expression.
            return this;
        }

        private void Wait(string what)
        {
            if (!_step.WaitOne(TimeSpan.FromSeconds(60)))
                throw new TimeoutException(what);
        }
    }
}
