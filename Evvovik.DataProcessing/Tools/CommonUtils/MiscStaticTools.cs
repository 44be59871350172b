using System;
using System.Linq;
using Evvovik.DataProcessing.Tools.Logging;

namespace Evvovik.DataProcessing.Tools.CommonUtils
{
    /// <summary>
    /// Small helpers shared by the components.
    /// </summary>
    public static class MiscStaticTools
    {
        /// <summary>Disposes the object, if any, and clears the reference.</summary>
        public static void SafeDispose<T>(ref T disposable) where T : class, IDisposable
        {
            var toDispose = disposable;
            disposable = null;
            toDispose?.Dispose();
        }

        /// <summary>
        /// The exception without its cancellations: null when it holds nothing else, the one
        /// remaining exception, or an AggregateException of the remaining ones. The cancellations
        /// left out are logged at debug level when a logger is given.
        /// </summary>
        public static Exception GetExceptionsWithoutCancellation(this Exception exception, ILogger logger = null)
        {
            if (exception == null)
                return null;
            var inner = exception is AggregateException aggregate
                ? aggregate.Flatten().InnerExceptions.ToList()
                : new[] { exception }.ToList();
            var remaining = inner.Where(e => !(e is OperationCanceledException)).ToList();
            if (logger != null && remaining.Count < inner.Count)
                logger.Debug("{0} cancellation(s) left out", inner.Count - remaining.Count);
            if (remaining.Count == 0)
                return null;
            return remaining.Count == 1 ? remaining[0] : new AggregateException(remaining);
        }

        /// <summary>
        /// The same for an AggregateException, kept as one: null when it holds only cancellations.
        /// </summary>
        public static AggregateException GetExceptionsWithoutCancellation(this AggregateException exception, ILogger logger = null)
        {
            var remaining = GetExceptionsWithoutCancellation((Exception)exception, logger);
            return remaining == null ? null : remaining as AggregateException ?? new AggregateException(remaining);
        }

        /// <summary>Returns the value when the condition holds, else throws ArgumentException with the message.</summary>
        public static T PropertyCheck<T>(T value, bool condition, string message)
        {
            if (!condition)
                throw new ArgumentException(message);
            return value;
        }
    }
}
