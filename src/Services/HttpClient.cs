/*
 * Implements the remote file operations of IWebClient against an HTTP service whose routes each
 * name one operation, such as "/list-directory" or "/upload-file", followed by the slash-joined
 * path segments. Most methods build a fresh RestSharp client with Basic authentication and fixed
 * timeouts, send a GET or POST, and treat anything other than 200 as an error. On success they
 * deserialize the JSON body into the expected type. Uploads bypass RestSharp and stream the body
 * through HttpWebRequest with a header built by hand. Every failure is turned into an
 * HttpException by the CreateHttpException overloads, which choose a message by status code, and
 * file removal is not provided over HTTP.
 */
using AutoSync.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace AutoSync.Services
{
    public class HttpClient : IWebClient
    {
        /// <summary>
        /// Route prefixes; each is combined with the caller's path segments to form the request
        /// resource.
        /// </summary>
        private const string HTTP_METHOD_LIST_DIRECTORY = "/list-directory";
        private const string HTTP_METHOD_DIRECTORY_EXISTS = "/directory-exists";
        private const string HTTP_METHOD_MAKE_DIRECTORY = "/make-directory";
        private const string HTTP_METHOD_REMOVE_TRAILING_DIRECTORY = "/remove-trailing-directory";
        private const string HTTP_METHOD_FILE_EXISTS = "/file-exists";
        private const string HTTP_METHOD_UPLOAD_FILE = "/upload-file";
        private const string HTTP_METHOD_DOWNLOAD_FILE = "/download-file";
        private const string HTTP_METHOD_CHECK_TOTAL_FILE_SIZE = "/get-total-file-size";
        private const string HTTP_METHOD_CHECK_TOTAL_FILE_SIZE_RECURSIVELY = "/get-total-file-size-recursively";
        private const string HTTP_METHOD_MOVE_FILE_TO_DOWNLOADED_DIRECTORY = "/move-file-to-downloaded-directory";

        private string _requestUriScheme;
        private NetworkCredential _credentials;

        public string RequestUriScheme
        {
            get { return _requestUriScheme; }
            set { _requestUriScheme = "http://" + value; }
        }

        public NetworkCredential Credentials
        {
            get { return _credentials; }
            set { _credentials = value; }
        }

        /// <summary>
        /// Converted to milliseconds for each client, giving 30000 ms for the request and 60000 ms
        /// per read or write.
        /// </summary>
        private int REQUEST_TIMEOUT_IN_SECONDS = 30;
        private int READ_WRITE_TIMEOUT_IN_SECONDS = 60;

        public HttpClient(string hostname, NetworkCredential credentials)
        {
            this.RequestUriScheme = hostname;
            this.Credentials = credentials;
        }

        public string[] GetFiles(params string[] directoryHierarchy)
        {
            // Unlike the FTP client, an empty hierarchy is rejected before any request is made.
            if (directoryHierarchy.Length == 0)
            {
                throw new ArgumentException("Undefined directoryHierarchy!");
            }

            var restClient = new RestClient(RequestUriScheme);
            // A new client with the same credentials and timeouts is built for every call, so
            // changes to Credentials apply to the next request.
            restClient.Authenticator = new HttpBasicAuthenticator(_credentials.UserName, _credentials.Password);
            restClient.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            restClient.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            var request = new RestRequest(Path.Combine(HTTP_METHOD_LIST_DIRECTORY, string.Join("/", directoryHierarchy)));
            var response = restClient.Get(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The body is expected to be a JSON array of names.
                return JsonConvert.DeserializeObject<string[]>(response.Content);
            }
            else
            {
                throw CreateHttpException(response, "GET", request.Resource);
            }
        }

        public bool CheckDirectoryIfExists(params string[] directoryHierarchy)
        {
            if (directoryHierarchy.Length == 0)
            {
                throw new ArgumentException("Undefined directoryHierarchy!");
            }

            var restClient = new RestClient(RequestUriScheme);
            restClient.Authenticator = new HttpBasicAuthenticator(_credentials.UserName, _credentials.Password);
            restClient.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            restClient.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            var request = new RestRequest(Path.Combine(HTTP_METHOD_DIRECTORY_EXISTS, string.Join("/", directoryHierarchy)));
            var response = restClient.Get(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // A 200 carries a JSON true or false; only a non-200 status becomes an exception,
                // so a missing directory is not an error.
                return JsonConvert.DeserializeObject<bool>(response.Content);
            }
            else
            {
                throw CreateHttpException(response, "GET", request.Resource);
            }
        }

        public void MakeDirectory(params string[] directoryHierarchy)
        {
            if (directoryHierarchy.Length == 0)
            {
                throw new ArgumentException("Undefined directoryHierarchy!");
            }

            var restClient = new RestClient(RequestUriScheme);
            restClient.Authenticator = new HttpBasicAuthenticator(_credentials.UserName, _credentials.Password);
            restClient.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            restClient.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            var request = new RestRequest(Path.Combine(HTTP_METHOD_MAKE_DIRECTORY, string.Join("/", directoryHierarchy)));
            // Creating the directory is left entirely to the server in one POST; no parent levels
            // are checked here.
            var response = restClient.Post(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw CreateHttpException(response, "POST", request.Resource);
            }
        }

        public void RemoveTrailingDirectory(params string[] directoryHierarchy)
        {
            if (directoryHierarchy.Length == 0)
            {
                throw new ArgumentException("Undefined directoryHierarchy!");
            }

            var restClient = new RestClient(RequestUriScheme);
            restClient.Authenticator = new HttpBasicAuthenticator(_credentials.UserName, _credentials.Password);
            restClient.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            restClient.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            var request = new RestRequest(Path.Combine(HTTP_METHOD_REMOVE_TRAILING_DIRECTORY, string.Join("/", directoryHierarchy)));
            var response = restClient.Post(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw CreateHttpException(response, "POST", request.Resource);
            }
        }

        public void RemoveFile(params string[] filePath)
        {
            throw new NotSupportedException();
        }

        public bool CheckFileIfExists(params string[] filePath)
        {
            if (filePath.Length == 0)
            {
                throw new ArgumentException("Undefined filePath!");
            }

            var restClient = new RestClient(RequestUriScheme);
            restClient.Authenticator = new HttpBasicAuthenticator(_credentials.UserName, _credentials.Password);
            restClient.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            restClient.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            var request = new RestRequest(Path.Combine(HTTP_METHOD_FILE_EXISTS, string.Join("/", filePath)));
            var response = restClient.Get(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // As with directories, a missing file comes back as false in a 200, not as a 404.
                return JsonConvert.DeserializeObject<bool>(response.Content);
            }
            else
            {
                throw CreateHttpException(response, "GET", request.Resource);
            }
        }

        public long GetTotalFileSize(params string[] directoryHierarchy)
        {
            if (directoryHierarchy.Length == 0)
            {
                throw new ArgumentException("Undefined directoryHierarchy!");
            }

            var restClient = new RestClient(RequestUriScheme);
            restClient.Authenticator = new HttpBasicAuthenticator(_credentials.UserName, _credentials.Password);
            restClient.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            restClient.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            var request = new RestRequest(Path.Combine(HTTP_METHOD_CHECK_TOTAL_FILE_SIZE, string.Join("/", directoryHierarchy)));
            var response = restClient.Get(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The body is parsed as a single JSON number of bytes.
                return JsonConvert.DeserializeObject<long>(response.Content);
            }
            else
            {
                throw CreateHttpException(response, "GET", request.Resource);
            }
        }

        public JObject GetTotalFileSizeRecursively(params string[] directoryHierarchy)
        {
            if (directoryHierarchy.Length == 0)
            {
                throw new ArgumentException("Undefined directoryHierarchy!");
            }

            var restClient = new RestClient(RequestUriScheme);
            restClient.Authenticator = new HttpBasicAuthenticator(_credentials.UserName, _credentials.Password);
            restClient.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            restClient.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            var request = new RestRequest(Path.Combine(HTTP_METHOD_CHECK_TOTAL_FILE_SIZE_RECURSIVELY, string.Join("/", directoryHierarchy)));
            var response = restClient.Get(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The body must be a JSON object; its shape is whatever the server returns.
                return JObject.Parse(response.Content);
            }
            else
            {
                throw CreateHttpException(response, "GET", request.Resource);
            }
        }

        public void MoveFileToDownloadedDirectory(params string[] filePath)
        {
            if (filePath.Length == 0)
            {
                throw new ArgumentException("Undefined filePath!");
            }

            var restClient = new RestClient(RequestUriScheme);
            restClient.Authenticator = new HttpBasicAuthenticator(_credentials.UserName, _credentials.Password);
            restClient.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            restClient.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            // The same request is posted up to three times with no delay; the first 200 ends the
            // method.
            const int RETRY_ATTEMPTS = 3;
            var i = RETRY_ATTEMPTS;
            var request = new RestRequest(Path.Combine(HTTP_METHOD_MOVE_FILE_TO_DOWNLOADED_DIRECTORY, string.Join("/", filePath)));
            IRestResponse response = new RestResponse();
            for (; i > 0; i--)
            {
                response = restClient.Post(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return;
                }
            }

            // After three non-200 replies, the exception is built from the last response.
            throw CreateHttpException(response, "POST", request.Resource);
        }

        public string CreateFile(Stream inputStream, params string[] filePath)
        {
            if (filePath.Length == 0)
            {
                throw new ArgumentException("Undefined filePath!");
            }

            var path = string.Join("/", filePath);
            // The route is written out in full here because this request does not go through
            // RestSharp.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(RequestUriScheme + "/upload-file/" + path);
            httpWebRequest.Method = "POST";
            // HttpWebRequest gets no authenticator, so the Basic header is added directly.
            httpWebRequest.Headers.Add("Authorization", CreateHttpBasicAuthenticationHeader());
            // The length is taken from inputStream, so it must be seekable and positioned at its
            // start, and exactly that many bytes must be written.
            httpWebRequest.ContentLength = inputStream.Length;
            httpWebRequest.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            httpWebRequest.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            using (var requestStream = httpWebRequest.GetRequestStreamWithTimeout())
            {
                // Copies the stream in 2048-byte chunks until Read returns 0.
                var buffer = new byte[2048];
                int bytesRead;
                while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    requestStream.Write(buffer, 0, bytesRead);
                }
            }

            try
            {
                using (var response = (HttpWebResponse)httpWebRequest.GetResponseWithTimeout())
                {

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return path;
                    }
                    else
                    {
                        throw CreateHttpException(response, "POST", httpWebRequest.RequestUri.ToString());
                    }
                }
            }
            catch (HttpException)
            {
                // Rethrows the exception built for a non-200 reply above unchanged, so the general
                // catch below does not wrap it again.
                throw;
            }
            catch (WebException e) when (e.Response != null)
            {
                // An error status such as 401 or 404 arrives as a WebException with the response.
                throw CreateHttpException((HttpWebResponse)e.Response, "POST", httpWebRequest.RequestUri.ToString());
            }
            catch (Exception e)
            {
                // Any other failure, such as a timeout with no reply, is reported with status 0,
                // which selects the no-response message.
                throw CreateHttpException((HttpStatusCode)0, e.Message, "POST", httpWebRequest.RequestUri.ToString());
            }
        }

        public MemoryStream ReadFile(params string[] filePath)
        {
            if (filePath.Length == 0)
            {
                throw new ArgumentException("Undefined filePath!");
            }

            var restClient = new RestClient(RequestUriScheme);
            restClient.Authenticator = new HttpBasicAuthenticator(_credentials.UserName, _credentials.Password);
            restClient.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            restClient.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;

            var request = new RestRequest(Path.Combine(HTTP_METHOD_DOWNLOAD_FILE, string.Join("/", filePath)));
            var response = restClient.Get(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Wraps the raw body bytes; the stream starts at position 0.
                return new MemoryStream(response.RawBytes);
            }
            else
            {
                throw CreateHttpException(response, "GET", request.Resource);
            }
        }

        private string CreateHttpBasicAuthenticationHeader()
        {
            // Encodes "user:password" as UTF-8 and then Base64; user "a" with password "b" gives
            // "Basic YTpi".
            string inValue = string.Format("{0}:{1}", Credentials.UserName, Credentials.Password);
            var bytes = Encoding.UTF8.GetBytes(inValue);
            string base64Value = Convert.ToBase64String(bytes);
            return string.Format("Basic {0}", base64Value);
        }

        private static HttpException CreateHttpException(IRestResponse response, string actionType, string requestUri)
        {
            // Both adapters pull the same two fields, so RestSharp and HttpWebRequest failures
            // share one message format.
            return CreateHttpException(response.StatusCode, response.StatusDescription, actionType, requestUri);
        }

        private static HttpException CreateHttpException(HttpWebResponse response, string actionType, string requestUri)
        {
            return CreateHttpException(response.StatusCode, response.StatusDescription, actionType, requestUri);
        }

        /// <summary>
        /// Format items are {0} action, {1} request URI, {2} numeric status and {3} status
        /// description; templates that leave some out simply omit them.
        /// </summary>
        private static HttpException CreateHttpException(HttpStatusCode statusCode, string statusDescription, string actionType, string requestUri, string messageOverride = "")
        {
            string message;
            switch (statusCode)
            {
                case 0:
                    message = @"No response from server! Please check your internet connection and try again." +
                        "(Request: [{0}: {1}])";
                    break;
                case HttpStatusCode.NotFound:
                    message = @"Requested resource not found! (Request: [{0}: {1}])";
                    break;
                case HttpStatusCode.Unauthorized:
                    // This message carries no request details.
                    message = @"Authentication failed, check file server username and/or password!";
                    break;
                case HttpStatusCode.InternalServerError:
                    message = @"Internal server error! (Request: [{0}: {1}])";
                    break;
                default:
                    // For status 503 "Service Unavailable" on GET "/x" this gives "Failed to get a
                    // valid response from the server due to [503] Service Unavailable! (Request:
                    // [GET: /x])".
                    message = @"Failed to get a valid response from the server due to [{2}] {3}! " +
                        "(Request: [{0}: {1}])";
                    break;
            }

            if (!messageOverride.Equals(""))
            {
                // The override still goes through string.Format, so any braces in it are read as
                // format items.
                message = messageOverride;
            }

            return new HttpException(string.Format(message, actionType, requestUri, (int)statusCode, statusDescription));
        }
    }
}
