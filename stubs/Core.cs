// Stand-in for the host's core library (NationalInstruments.Core): only the members the plug-in's
// code calls, with their behaviour.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Core
{
    /// <summary>
    /// Base class of objects that release resources once, on the first Dispose.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                DisposeUnmanagedResources();
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void DisposeUnmanagedResources()
        {
        }
    }

    /// <summary>
    /// An exception whose message is meant to be shown to the user as it is.
    /// </summary>
    public class UserVisibleException : Exception
    {
        public UserVisibleException(string message)
            : base(message)
        {
        }
    }

    public static class CoreExceptionExtensions
    {
        /// <summary>
        /// False for fatal exceptions, which must not be swallowed.
        /// </summary>
        public static bool ShouldExceptionBeCaught(this Exception e)
        {
            return !(e is OutOfMemoryException || e is StackOverflowException || e is AccessViolationException);
        }
    }

    public static class CoreTaskExtensions
    {
        /// <summary>
        /// Blocks until the task ends and rethrows its exception unwrapped.
        /// </summary>
        public static void SynchronouslyWait(this Task task)
        {
            task.GetAwaiter().GetResult();
        }
    }

    public enum AsyncTaskPriority
    {
        MediumHigh
    }

    public interface IScheduledActivityManager
    {
        /// <summary>
        /// Awaiting the result moves the rest of the caller's method onto a background thread.
        /// </summary>
        BackgroundContinuation ContinueOnBackground(AsyncTaskPriority priority, string activityName);
    }

    /// <summary>
    /// Runs each continuation on a thread-pool thread. The thread pool has no priorities, so the
    /// priority is not used.
    /// </summary>
    public sealed class ScheduledActivityManager : IScheduledActivityManager
    {
        public BackgroundContinuation ContinueOnBackground(AsyncTaskPriority priority, string activityName)
        {
            return new BackgroundContinuation();
        }
    }

    public readonly struct BackgroundContinuation : INotifyCompletion
    {
        public bool IsCompleted => false;

        public BackgroundContinuation GetAwaiter()
        {
            return this;
        }

        public void OnCompleted(Action continuation)
        {
            ThreadPool.QueueUserWorkItem(_ => continuation());
        }

        public void GetResult()
        {
        }
    }
}
