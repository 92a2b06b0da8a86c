/*
 * Declares a contract for a remote file store. Directory and file operations address their target
 * through path segments passed as params arrays. The URI scheme and credentials are settable
 * properties.
 */
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AutoSync.Services
{
    public interface IWebClient
    {
        string RequestUriScheme { get; set; }
        NetworkCredential Credentials { get; set; }

        string[] GetFiles(params string[] directoryHierarchy);
        bool CheckDirectoryIfExists(params string[] directoryHierarchy);
        void RemoveTrailingDirectory(params string[] directoryHierarchy);
        void MakeDirectory(params string[] directoryHierarchy);

        string CreateFile(Stream inputStream, params string[] filePath);
        MemoryStream ReadFile(params string[] filePath);
        void RemoveFile(params string[] filePath);
        bool CheckFileIfExists(params string[] filePath);
        long GetTotalFileSize(params string[] directoryHierarchy);
        /// <summary>
        /// Returns its result as a Newtonsoft JObject, while GetTotalFileSize returns a single
        /// long.
        /// </summary>
        JObject GetTotalFileSizeRecursively(params string[] directoryHierarchy);

        void MoveFileToDownloadedDirectory(params string[] filePath);
    }
}
