using System;

namespace PcPosDll
{
    /// <summary>
    /// Thrown when a value given to the library breaks its input rules.
    /// </summary>
    public class PcPosBadInputException : Exception
    {
        public PcPosBadInputException(string message) : base(message)
        {
        }
    }
}
