using AutoSync.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace AutoSync.Services
{
    public class FtpClient : IWebClient
    {
        private string _requestUriScheme;

        public string RequestUriScheme
        {
            get { return _requestUriScheme; }
            set { _requestUriScheme = "ftp://" + value; }
        }

        public NetworkCredential Credentials { get; set; }
        /// <summary>
        /// Converted to milliseconds when each request is built, giving 30000 ms to get a response
        /// and 60000 ms per stream read or write.
        /// </summary>
        private int REQUEST_TIMEOUT_IN_SECONDS = 30;
        private int READ_WRITE_TIMEOUT_IN_SECONDS = 60;

        public FtpClient(string hostname, NetworkCredential credentials)
        {
            this.RequestUriScheme = hostname;
            this.Credentials = credentials;
        }

        public string[] GetFiles(params string[] directoryHierarchy)
        {
            using (FtpWebResponse response = (FtpWebResponse)CreateFtpWebRequest(String.Join("/", directoryHierarchy), WebRequestMethods.Ftp.ListDirectory).GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    // Splits the listing on Environment.NewLine and drops empty entries, so an
                    // empty directory gives an empty array.
                    return sr.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
        }

        public bool CheckDirectoryIfExists(params string[] directoryHierarchy)
        {
            try
            {
                // The first request targets the base URI itself and the second the requested path;
                // a 550 on either gives false.
                using (CreateFtpWebRequest("", WebRequestMethods.Ftp.PrintWorkingDirectory).GetResponse()) { }

                using (CreateFtpWebRequest(String.Join("/", directoryHierarchy), WebRequestMethods.Ftp.PrintWorkingDirectory).GetResponse()) { }

                return true;
            }
            catch (WebException e)
            {
                FtpWebResponse response = e.Response as FtpWebResponse;
                // ActionNotTakenFileUnavailable is the FTP 550 reply; timeouts, login failures and
                // other statuses propagate to the caller.
                if (response != null && response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }
        }

        public void RemoveTrailingDirectory(params string[] directoryHierarchy)
        {
            if (!CheckDirectoryIfExists(directoryHierarchy))
            {
                return;
            }

            // Only the last segment of the path is removed.
            using (CreateFtpWebRequest(String.Join("/", directoryHierarchy), WebRequestMethods.Ftp.RemoveDirectory).GetResponse()) { }
        }

        public void MakeDirectory(params string[] directoryHierarchy)
        {
            if (directoryHierarchy.Length == 0)
            {
                throw new ArgumentException("No directory to be created!");
            }

            List<string> temps = new List<string>();
            foreach (string directory in directoryHierarchy)
            {
                // Segments are re-split on "/", so ["CN-1/To-2", "Fr-3"] becomes ["CN-1", "To-2",
                // "Fr-3"] and every level can be checked on its own.
                temps.AddRange(directory.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries));
            }
            directoryHierarchy = temps.ToArray();

            if (CheckDirectoryIfExists(directoryHierarchy))
            {
                return;
            }

            string checkablePath = "";

            int checkablePathIndex;
            // Walks back from the parent of the full path to find the deepest existing ancestor:
            // with three segments it checks "CN-1/To-2/" and then "CN-1/"; if neither exists the
            // loop ends with the index at 0.
            for (checkablePathIndex = directoryHierarchy.Length - 1; checkablePathIndex > 0; checkablePathIndex--)
            {
                for (int i = 0; i < checkablePathIndex; i++)
                {
                    checkablePath += directoryHierarchy[i] + "/";
                }

                if (CheckDirectoryIfExists(checkablePath))
                {
                    break;
                }

                // Reset so the next, shorter prefix is built from scratch instead of being
                // appended to the previous one.
                checkablePath = "";
            }

            string path = "";
            for (int i = 0; i < directoryHierarchy.Length; i++)
            {
                path += directoryHierarchy[i] + "/";

                // Only levels below the existing ancestor are created: if "CN-1/To-2/" exists the
                // index is 2 and only "CN-1/To-2/Fr-3/" is made, while with index 0 every level is
                // made.
                if (i > (checkablePathIndex - 1))
                {
                    using (CreateFtpWebRequest(path, WebRequestMethods.Ftp.MakeDirectory).GetResponse()) { }
                }
            }
        }

        public string CreateFile(Stream inputStream, params string[] filePath)
        {
            // The last element is the file name and the rest are its folders, created first;
            // filePath must hold at least the file name.
            string[] directoryHierarchy = new string[filePath.Length - 1];
            Array.Copy(filePath, directoryHierarchy, filePath.Length - 1);
            if (directoryHierarchy.Length > 0)
                MakeDirectory(directoryHierarchy);

            string path = String.Join("/", filePath);
            FtpWebRequest request = CreateFtpWebRequest(path, WebRequestMethods.Ftp.UploadFile);
            // ContentLength is taken from the stream, so inputStream must be seekable and
            // positioned at its start.
            request.ContentLength = inputStream.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                var buffer = new byte[2048];
                int bytesRead;
                while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    requestStream.Write(buffer, 0, bytesRead);
                }
            }

            // Fetching the response completes the upload, so an error reply surfaces here as a
            // WebException rather than during the copy.
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                return path;
            }
        }

        public MemoryStream ReadFile(params string[] filePath)
        {
            // Uses the same 550 test as CheckFileIfExists, so a missing file becomes a
            // FileNotFoundException instead of a WebException.
            if (!CheckFileIfExists(filePath))
            {
                throw new FileNotFoundException(String.Join("/", filePath) + " is not existing!");
            }

            FtpWebResponse response = (FtpWebResponse)CreateFtpWebRequest(String.Join("/", filePath), WebRequestMethods.Ftp.DownloadFile).GetResponse();
            MemoryStream memoryStream = new MemoryStream();
            using (Stream responseStream = response.GetResponseStream())
            {
                var buffer = new byte[2048];
                int bytesRead;
                while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memoryStream.Write(buffer, 0, bytesRead);
                }
                // The buffer is rewound so the caller reads the downloaded bytes from the start.
                memoryStream.Position = 0;
            }

            return memoryStream;
        }

        public void RemoveFile(params string[] filePath)
        {
            using (CreateFtpWebRequest(String.Join("/", filePath), WebRequestMethods.Ftp.DeleteFile).GetResponse()) { }
        }

        public bool CheckFileIfExists(params string[] filePath)
        {
            try
            {
                // A timestamp request is used as a cheap probe: any reply other than 550 means the
                // file is there.
                using (CreateFtpWebRequest(String.Join("/", filePath), WebRequestMethods.Ftp.GetDateTimestamp).GetResponse()) { }
                return true;
            }
            catch (WebException e)
            {
                FtpWebResponse response = e.Response as FtpWebResponse;
                if (response != null && response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }
        }

        public long GetTotalFileSize(params string[] directoryHierarchy)
        {
            throw new NotSupportedException();
        }

        public JObject GetTotalFileSizeRecursively(params string[] directoryHierarchy)
        {
            throw new NotSupportedException();
        }

        public void MoveFileToDownloadedDirectory(params string[] filePath)
        {
            throw new NotSupportedException();
        }

        private FtpWebRequest CreateFtpWebRequest(String path, String method)
        {
            Uri uri = new Uri(new Uri(RequestUriScheme), path);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Credentials = Credentials;
            request.Timeout = REQUEST_TIMEOUT_IN_SECONDS * 1000;
            request.ReadWriteTimeout = READ_WRITE_TIMEOUT_IN_SECONDS * 1000;
            return request;
        }
    }
}
