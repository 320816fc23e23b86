/*
 * Exception for tree database failures, carrying a message and its inner cause.
 */
using System;

namespace FTM.Data.NextDB
{
    public class FtmDbException : Exception
    {
        public FtmDbException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
