/*
 * Walks an exception's InnerException chain down to its deepest link; an exception with no inner
 * exception is returned as it is.
 */
using System;

namespace ElteLix.SecurePullPrint.Service
{
    public static class ExceptionExtensions
    {
        public static Exception InnerMostException(this Exception ex)
        {
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }
    }
}
