using System;
using System.Threading;
using System.Threading.Tasks;

namespace PcPosDll
{
    /// <summary>
    /// A named piece of work on the thread pool. Wait() blocks until it ends and rethrows its
    /// fault. The timed and cancellable waits return true only when the work ran to completion in
    /// time; otherwise they return false with IsTimeOut, IsCanceled or IsFaulted set, and the work
    /// goes on in the background.
    /// </summary>
    public class Job
    {
        protected readonly Task Task;

        protected Job(Task task, string name)
        {
            Task = task;
            Name = name;
        }

        public string Name { get; }
        public bool IsTimeOut { get; private set; }
        public bool IsCanceled { get; private set; }
        public bool IsFaulted { get; private set; }
        public bool IsCompleted => Task.Status == TaskStatus.RanToCompletion;

        public static Job Run(Action action, string name)
        {
            return new Job(Task.Run(action), name);
        }

        public static Job<T> Run<T>(Func<T> function, string name)
        {
            return new Job<T>(Task.Run(function), name);
        }

        public static Job<T> Run<T>(Func<T> function, string name, JobCancellationTokenSource source)
        {
            return new Job<T>(Task.Run(function, source.Token), name);
        }

        public void Wait()
        {
            Task.GetAwaiter().GetResult();
        }

        public bool Wait(int milliseconds)
        {
            return Wait(milliseconds, null);
        }

        public bool Wait(JobCancellationTokenSource source)
        {
            return Wait(Timeout.Infinite, source);
        }

        public bool Wait(int milliseconds, JobCancellationTokenSource source)
        {
            IsTimeOut = IsCanceled = IsFaulted = false;
            try
            {
                if (Task.Wait(milliseconds, source?.Token ?? CancellationToken.None))
                    return true;
                IsTimeOut = true;
            }
            catch (OperationCanceledException)
            {
                IsCanceled = true;
            }
            catch (AggregateException)
            {
                IsCanceled = Task.IsCanceled;
                IsFaulted = Task.IsFaulted;
            }
            return false;
        }
    }
}
