using System.Threading.Tasks;

namespace PcPosDll
{
    /// <summary>
    /// A job that returns a value. Result blocks until the work ends and rethrows its fault.
    /// </summary>
    public class Job<T> : Job
    {
        internal Job(Task<T> task, string name) : base(task, name)
        {
        }

        public T Result => ((Task<T>)Task).GetAwaiter().GetResult();
    }
}
