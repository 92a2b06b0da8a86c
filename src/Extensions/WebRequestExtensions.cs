/*
 * Adds blocking versions of the request-stream and response calls that give up after a timeout.
 * The response variant is available only on HttpWebRequest. Both extension methods pass their
 * Begin, End and Abort delegates to one generic helper. The helper starts the asynchronous call,
 * waits on its wait handle, and then either ends the call or aborts it. When no timeout is passed,
 * the request's own Timeout property is used.
 */
using System;
using System.IO;
using System.Net;

namespace AutoSync.Extensions
{
    public static class WebRequestExtensions
    {
        public static Stream GetRequestStreamWithTimeout(this WebRequest request, int? millisecondsTimeout = null)
        {
            return AsyncToSyncWithTimeout<Stream>(
                request.BeginGetRequestStream,
                request.EndGetRequestStream,
                request.Abort,
                millisecondsTimeout ?? request.Timeout);
        }

        public static WebResponse GetResponseWithTimeout(this HttpWebRequest request, int? millisecondsTimeout = null)
        {
            return AsyncToSyncWithTimeout<WebResponse>(
                request.BeginGetResponse,
                request.EndGetResponse,
                request.Abort,
                millisecondsTimeout ?? request.Timeout);
        }

        private static T AsyncToSyncWithTimeout<T>(Func<AsyncCallback, object, IAsyncResult> begin,
            Func<IAsyncResult, T> end, Action abort, int millisecondsTimeout)
        {
            // No callback or state object is passed, so completion is seen only through the wait
            // handle below.
            var asyncResult = begin(null, null);
            bool complete = asyncResult.AsyncWaitHandle.WaitOne(millisecondsTimeout);
            // On timeout the pending operation is aborted, which frees its connection. It is
            // reported as a WebException with status Timeout, matching the type WebRequest
            // normally throws.
            if (!complete)
            {
                abort();
                var timeout = new TimeoutException();
                throw new WebException(timeout.Message, timeout, WebExceptionStatus.Timeout, null);
            }
            
            // End runs only after the handle has signalled, so it returns the result, or throws
            // the operation's own error, without further waiting.
            return end(asyncResult);
        }
    }
}
