using System;

namespace Evvovik.DataProcessing.Base.Exceptions
{
    /// <summary>
    /// An error of the data processing itself (as opposed to an I/O or argument error).
    /// </summary>
    [Serializable]
    public class DataProcessingException : Exception
    {
        public DataProcessingException()
        {
        }

        public DataProcessingException(string message) : base(message)
        {
        }

        public DataProcessingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
