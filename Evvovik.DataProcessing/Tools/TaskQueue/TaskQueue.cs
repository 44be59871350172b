using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.DataProcessing.Tools.TaskQueue
{
    /// <summary>
    /// Runs added functions concurrently and hands each result to the completion callback.
    /// </summary>
    public class TaskQueue<T>
    {
        private readonly Action<T> _onComplete;
        private readonly CancellationToken _token;
        private readonly List<Task> _tasks = new List<Task>();
        private readonly object _lock = new object();

        public TaskQueue(Action<T> onComplete, CancellationToken token)
        {
            _onComplete = onComplete;
            _token = token;
        }

        /// <summary>Starts the function on the thread pool; its result goes to the callback.</summary>
        public Task Add(Func<T> function)
        {
            var task = Task.Run(() => _onComplete(function()), _token);
            lock (_lock)
                _tasks.Add(task);
            return task;
        }

        /// <summary>
        /// Blocks until every added task has ended; their failures are thrown together as an
        /// AggregateException.
        /// </summary>
        public void WaitForFinish()
        {
            Task[] tasks;
            lock (_lock)
            {
                tasks = _tasks.ToArray();
                _tasks.Clear();
            }
            Task.WaitAll(tasks);
        }
    }
}
