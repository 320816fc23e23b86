using System;

namespace FTM.Data.DF
{
    /// <summary>
    /// The database could not be reached; InnerException holds the cause.
    /// </summary>
    public class DataIsNotAvailableException : Exception
    {
        public DataIsNotAvailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
