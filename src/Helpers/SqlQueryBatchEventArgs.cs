/*
 * Carries the success flag and the result object of a query batch to event handlers; both are
 * fixed at construction.
 */
using System;

namespace AutoSync.Helpers
{
    public class SqlQueryBatchEventArgs : EventArgs
    {
        public bool IsSuccess { get; private set; }
        public Object Result { get; private set; }

        public SqlQueryBatchEventArgs(bool isSuccess, Object result)
        {
            IsSuccess = isSuccess;
            Result = result;
        }
    }
}
