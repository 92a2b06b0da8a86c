using Newtonsoft.Json.Linq;
using AutoSync.Entities;
using AutoSync.Exceptions;
using AutoSync.Repositories;
using System;
using System.IO;
using System.Collections.Generic;

namespace AutoSync.Services
{
  /**
   * Responsible for data receiving and patching operations.
   */
  public class DataReceiver: IDataDownloader
  {
    /** \brief Subdirectory of the received data directory */
    public const string DOWNLOADED_SUBDIRECTORY = "downloaded";

    /** \brief Subdirectory of the received data directory */
    public static readonly string PATCHED_SUBDIRECTORY = "patched";

    /** \brief Associated directory of this manager where received data is stored */
    public string DownloadedDirectory { get; private set; }

    public string sourceDirectory;

    /** \brief Bridge for making http connections to the file server */
    protected IWebClient _webClient;

    /** \brief URL Root of the file server. */
    protected string _fileServerRoot;

    /** \brief Id of the branch to which the data will be sent */
    protected int _toBranchId;

    /** \brief Id of the client network where this client belongs */
    protected int _clientNetworkId;

    /** \brief Downloader of the central database */
    protected IDataDownloader _dataDownloader;

    /** \brief Propagator to be used on all inserts into the database */
    protected IDataPropagator _dataPropagator;

    /**
     * Constructor
     * \param dataDirectory full path of the directory where data is stored.
     * \param webClient Web facade for making HTTP requests at the file server.
     * \param fileServerRoot URL root of the file server.
     * \param clientNetworkId Client network Id
     * \param toBranchId Destination branch Id
     * \param dataDownloader Downloader of the central database
     * \param dataPropagator Propagator to be used on all inserts into the database
     */
    public DataReceiver(string dataDirectory, IWebClient webClient, string fileServerRoot, int clientNetworkId, int toBranchId, IDataDownloader dataDownloader, IDataPropagator dataPropagator)
    {
      DownloadedDirectory = Path.Combine(dataDirectory, DOWNLOADED_SUBDIRECTORY);
      _webClient = webClient;
      _fileServerRoot = fileServerRoot;
      _clientNetworkId = clientNetworkId;
      _toBranchId = toBranchId;
      _dataDownloader = dataDownloader;
      _dataPropagator = dataPropagator;
    }

    /**
     * Downloads and patches a file, deleting it from the file server and client
     * after being successfully patched.
     * \param syncWriter Target sync writer that will hold the incoming data.
     * \param fromBranchId Source branch Id of the data.
     * \param tableName Remote target table name of the data.
     */
    public long DownloadAndPatch(ISyncWriter syncWriter, int fromBranchid, string tableName)
    {      
      // Recomputed on every call and kept in a field because DownloadFrom reads it, so
      // DownloadFrom must not be called on this class before DownloadAndPatch has set it.
      sourceDirectory = Path.Combine("uploaded", DirectoryHierarchyCreator.Make(_clientNetworkId, _toBranchId, fromBranchid, tableName));
      string filePath = DownloadFrom(fromBranchid, tableName);
      if (filePath != null)
      {
        // An empty downloaded file is never patched and stays on the server, so it is returned for
        // every later call.
        long filesize = new FileInfo(filePath).Length;
        if(filesize > 0)
        {
          // PatchOnce deletes the local file when it succeeds, so its name is taken for the server
          // move before the file is gone.
          long patchSize = PatchOnce(syncWriter, filePath);
          if (patchSize > 0)
          {
            // The server copy is moved only after a patch with a nonzero size, so a failed patch
            // leaves the package waiting to be downloaded again.
            _webClient.MoveFileToDownloadedDirectory(
                new string[] { _fileServerRoot, sourceDirectory, new FileInfo(filePath).Name }
            );
            return filesize;
          }
        }
      }      
      return 0;
    }

    public string DownloadFrom(int fromBranchId, string tableName)
    {
      // Local layout is downloaded\[fromBranchId]\[tableName], kept apart from the server's own
      // directory hierarchy.
      string downloadedFilePath = Path.Combine(DownloadedDirectory, fromBranchId + "\\" + tableName);
      string[] files = _webClient.GetFiles(
        new string[] { _fileServerRoot, sourceDirectory }
      );
      if(files.Length == 0)
      {
        return null;
      }
      System.IO.Directory.CreateDirectory(downloadedFilePath);
      // Only the first listed file is taken, so one call handles at most one package per table.
      string filePath = ResolveDownloadPath(downloadedFilePath, files[0]);

      // Written to a ".tmp" file first, so a crash during the write never leaves a partial file
      // under the final name.
      using (FileStream receivedDataZStream = File.Create(filePath + ".tmp"))
      {
        using (MemoryStream receivedDataStream = _webClient.ReadFile(new string[] { _fileServerRoot, sourceDirectory, files[0] }))
        {
          receivedDataStream.WriteTo(receivedDataZStream);
        }
      }

      // Deserializing here only checks that the package can be read; the result is thrown away and
      // a bad download throws before the rename.
      using (FileStream decompressedStream = File.Open(filePath + ".tmp", FileMode.Open))
      {
        Transport.Deserialize(decompressedStream);
      }
      try
      {
        // File.Move fails if the target exists, so a stale copy from an earlier attempt is removed
        // first.
        if (File.Exists(filePath))
        {
          File.Delete(filePath);
        }
        File.Move(filePath + ".tmp", filePath);
      }
      catch (IOException e)
      {
        throw new ExtendedIOException(e.Message + " File is located in " + filePath, e);
      }

      return filePath;
    }

    /// <summary>
    /// Rejects server names that resolve outside the directory, such as "..\x.bin" or an absolute
    /// path; for example "a.bin" under C:\d\1\t gives C:\d\1\t\a.bin, while "..\a.bin" throws.
    /// </summary>
    private static string ResolveDownloadPath(string directory, string fileName)
    {
      // The trailing separator stops a sibling like C:\d\1\tx from passing the prefix test for
      // C:\d\1\t.
      string baseDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      string fullPath = Path.GetFullPath(Path.Combine(directory, fileName));
      if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
      {
        throw new IOException("Invalid file name received: " + fileName);
      }
      return directory + "\\" + fileName;
    }

    /**
     * Gets the amount of bytes pending to be downloaded from the file server.
     * \param fromBranchId Source branch Id.
     * \param tableName Name of the target remote table.
     * \return The total amount pending in bytes.
     */
    public long GetStatus(int fromBranchId, string tableName)
    {
      string sourceDirectory = Path.Combine(
          "uploaded",
          DirectoryHierarchyCreator.Make(_clientNetworkId, _toBranchId, fromBranchId, tableName)
      );

      return _webClient.GetTotalFileSize(
          new string[] { _fileServerRoot, sourceDirectory }
      );
    }

    /**
     * Gets the amount of bytes pending to be downloaded from the file server
     * from all databases.
     * \param fromBranchId Source branch id.
     * \return Dictionary of pending tables with their respective amount to be
     * downloaded in bytes.
     */
    public Dictionary<string, long> GetDbPendingTables(int fromBranchId)
    {
      Dictionary<string, long> pendingTables = new Dictionary<string, long>();
      // Hierarchy down to the source branch only, so the server answer has one entry per table.
      string directoryStructure = DirectoryHierarchyCreator.Make(_clientNetworkId, _toBranchId, fromBranchId);
      string sourceDirectory = Path.Combine("uploaded", directoryStructure);
      JObject jsonResponse = _webClient.GetTotalFileSizeRecursively(
          new string[] { _fileServerRoot, sourceDirectory }
      );

      foreach(KeyValuePair<string, JToken> kvp in jsonResponse)
      {
        string key = kvp.Key;
        JToken token = kvp.Value;
        // Keys whose value is not an object, such as a size for the whole directory, are skipped.
        if(token.Type == JTokenType.Object)
        { 
          foreach(JToken item in token)
          {
            if(item is JProperty)
            {
              JProperty itemProperty = item as JProperty;
              if(itemProperty.Name.Equals("size"))
              {
                long size = long.Parse((itemProperty.Value as JValue).Value.ToString());
                // Tables with zero pending bytes are left out; a duplicate key in the answer would
                // make Add throw.
                if (size != 0)
                {
                  pendingTables.Add(key, size);
                }
              }
            }
          }
        }
      }

      return pendingTables;
    }

    /**
     * Patches a downloaded file into the given synchronization writer and
     * deletes it afterwards.
     * \param syncWriter Synchronization writer to which the file should be patched in.
     * \param filePath Full path of the downloaded file
     * \return The patched file's size
     */
    public long PatchOnce(ISyncWriter syncWriter, string filePath)
    {
      long patchSize = 0;
      using (FileStream decompressedStream = File.Open(filePath, FileMode.Open))
      {
        try
        {
          DataPack dataPack = Transport.Deserialize(decompressedStream);
          
          // Deserialized data is applied before the size is taken, so a failing PutData returns no
          // size and keeps the file.
          syncWriter.PutData(dataPack, _dataPropagator);

          patchSize = decompressedStream.Length;
        }
        catch (Ionic.Zlib.ZlibException e)
        {
          // This particular zlib message is what a truncated or broken download produces, so it is
          // turned into advice to fetch again; any other zlib fault keeps its own message.
          if (!e.Message.Equals("Bad state (invalid stored block lengths)"))
            throw new ExtendedZlibException(e.Message + " when decompressing " + filePath, e);
          else
          {
            string message =
             "Corrupted file after download. This can be caused by the following reasons:\n" +
             "1. Computer is shut down while in the middle of a process.\n" +
             "2. Intermittent connection.\n" +
             "\n" +
             "Please download and patch the file again.";

            throw new ExtendedZlibException(message, e);
          }
        }
      }

      // Removes good downloaded file
      try
      {
        // Deleted only after the using block has closed the stream, since an open handle would
        // make the delete fail.
        File.Delete(filePath);
      }
      catch (IOException e)
      {
        throw new ExtendedIOException(e.Message + " File is located in " + filePath, e);
      }
      return patchSize;
    }
  }
}
