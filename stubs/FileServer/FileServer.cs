// Stand-in for the chain's HTTP file server, used by AutoSync's sync jobs here (the client is
// src/Services/HttpClient.cs, whose calls give the protocol). Serves a folder on
// http://127.0.0.1:<port>/ behind HTTP Basic auth, with only the endpoints a job calls:
// upload-file, list-directory, download-file, move-file-to-downloaded-directory and
// get-total-file-size-recursively.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace AutoSync.Stubs
{
    public class FileServer
    {
        // An upload is written under this suffix and renamed when complete; such files are never listed.
        private const string PartialSuffix = ".part";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _credentials;
        private Thread _thread;
        private volatile bool _stopping;

        public string RootFolder { get; private set; }

        public FileServer(int port, string rootFolder, string userName, string password)
        {
            RootFolder = Path.GetFullPath(rootFolder);
            _credentials = userName + ":" + password;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            Directory.CreateDirectory(RootFolder);
            _listener.Start();
            _thread = new Thread(Listen) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _stopping = true;
            _listener.Close();
            _thread.Join();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (_stopping)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (!IsAuthorized(request.Headers["Authorization"]))
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"FileServer\"");
                    return;
                }

                // The client joins segments with '/', but Path.Combine may add '\' under Windows.
                string[] segments = Uri.UnescapeDataString(request.Url.AbsolutePath).Replace('\\', '/')
                    .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length < 2 || segments.Contains(".."))
                {
                    response.StatusCode = 400;
                    return;
                }
                string endpoint = request.HttpMethod + " " + segments[0];
                string[] pathSegments = segments.Skip(1).ToArray();
                string path = Path.Combine(RootFolder, Path.Combine(pathSegments));

                switch (endpoint)
                {
                    case "POST upload-file":
                        Upload(request.InputStream, path);
                        break;
                    case "GET list-directory":
                        WriteJson(response, JsonConvert.SerializeObject(ListFiles(path)));
                        break;
                    case "GET download-file":
                        if (!File.Exists(path))
                        {
                            response.StatusCode = 404;
                            return;
                        }
                        byte[] bytes = File.ReadAllBytes(path);
                        response.ContentType = "application/octet-stream";
                        response.ContentLength64 = bytes.Length;
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                        break;
                    case "POST move-file-to-downloaded-directory":
                        response.StatusCode = MoveToDownloaded(path, pathSegments);
                        break;
                    case "GET get-total-file-size-recursively":
                        JObject sizes = Directory.Exists(path) ? GetSizes(new DirectoryInfo(path)) : new JObject { ["size"] = -1 };
                        WriteJson(response, sizes.ToString(Formatting.None));
                        break;
                    default:
                        response.StatusCode = 404;
                        break;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(request.HttpMethod + " " + request.RawUrl + ": " + e);
                try
                {
                    response.StatusCode = 500;
                }
                catch (ObjectDisposedException)
                {
                    // HttpListener already answered the request itself (e.g. 411 for a POST without a length).
                }
            }
            finally
            {
                response.Close();
            }
        }

        private bool IsAuthorized(string header)
        {
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())) == _credentials;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static void Upload(Stream body, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string partialPath = path + "." + Guid.NewGuid().ToString("N") + PartialSuffix;
            using (var file = File.Create(partialPath))
            {
                body.CopyTo(file);
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(partialPath, path);
        }

        private static string[] ListFiles(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return new string[0];
            }
            return Directory.GetFiles(directory)
                .Select(Path.GetFileName)
                .Where(name => !name.EndsWith(PartialSuffix))
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
        }

        // Moves <...>/uploaded/<...> to <...>/downloaded/<...>; a repeat finds the file already moved.
        private int MoveToDownloaded(string source, string[] pathSegments)
        {
            int index = Array.IndexOf(pathSegments, "uploaded");
            if (index < 0)
            {
                return 400;
            }
            var targetSegments = (string[])pathSegments.Clone();
            targetSegments[index] = "downloaded";
            string target = Path.Combine(RootFolder, Path.Combine(targetSegments));
            if (!File.Exists(source))
            {
                return File.Exists(target) ? 200 : 404;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(source, target);
            return 200;
        }

        // {"size": bytes under the folder, "<subfolder>": {"size": ..., ...}, ...}
        private static JObject GetSizes(DirectoryInfo directory)
        {
            var result = new JObject();
            long size = directory.GetFiles().Where(file => !file.Name.EndsWith(PartialSuffix)).Sum(file => file.Length);
            result["size"] = size;
            foreach (var subdirectory in directory.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal))
            {
                JObject child = GetSizes(subdirectory);
                size += (long)child["size"];
                result[subdirectory.Name] = child;
            }
            result["size"] = size;
            return result;
        }

        private static void WriteJson(HttpListenerResponse response, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
