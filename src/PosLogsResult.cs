using System.Collections.Generic;

namespace PcPosDll
{
    /// <summary>
    /// The result of a last transactions request.
    /// </summary>
    public class PosLogsResult
    {
        public PosLogsResult(List<PosLogResult> logs)
        {
            Logs = logs;
        }

        public List<PosLogResult> Logs { get; }
        public int PcPosStatusCode { get; set; }
    }
}
