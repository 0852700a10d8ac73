using System.Threading;

namespace PcPosDll
{
    /// <summary>
    /// Cancels the jobs and waits that were handed this source.
    /// </summary>
    public class JobCancellationTokenSource : CancellationTokenSource
    {
    }
}
