using AutoSync.Entities;
using AutoSync.Exceptions;
using AutoSync.Repositories;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace AutoSync.Services
{
  /**
   * Responsible for data receiving and patching operations.
   */
  public class DataDownloader: IDataDownloader
  {
    /** \brief Subdirectory of the received data directory */
    public const string DOWNLOADED_SUBDIRECTORY = "downloaded";

    /** \brief Associated directory of this manager where received data is stored */
    public string DownloadedDirectory { get; private set; }

    /** \brief Bridge for making http connections to the file server */
    protected IWebClient _webClient;

    /** \brief URL Root of the file server. */
    protected string _fileServerRoot;

    /** \brief Id of the branch to which the data will be sent */
    protected int _toBranchId;

    /** \brief Id of the client network where this client belongs */
    protected int _clientNetworkId;
    
    /**
     * Constructor
     * \param dataDirectory full path of the directory where data is stored.
     * \param webClient Web facade for making HTTP requests at the file server.
     * \param fileServerRoot URL root of the file server.
     * \param clientNetworkId Client network Id
     * \param toBranchId Destination branch Id
     */
    public DataDownloader(string dataDirectory, IWebClient webClient, string fileServerRoot, int clientNetworkId, int toBranchId)
    {
      DownloadedDirectory = Path.Combine(dataDirectory, DOWNLOADED_SUBDIRECTORY);
      _webClient = webClient;
      _fileServerRoot = fileServerRoot;
      _clientNetworkId = clientNetworkId;
      _toBranchId = toBranchId;
    }

    public string DownloadFrom(int fromBranchId, string tableName)
    {
      string sourceDirectory = Path.Combine(
          "uploaded",
          DirectoryHierarchyCreator.Make(_clientNetworkId, _toBranchId, fromBranchId, tableName)
      );
      string downloadedFilePath = Path.Combine(DownloadedDirectory, fromBranchId + "\\" + tableName);
      string[] files = _webClient.GetFiles(
        new string[] { _fileServerRoot, sourceDirectory }
      );
      if(files.Length == 0)
      {
        return null;
      }
      System.IO.Directory.CreateDirectory(downloadedFilePath);
      string filePath = ResolveDownloadPath(downloadedFilePath, files[0]);

      // Written to ".tmp" first so an interrupted download never sits under the final name.
      using (FileStream receivedDataZStream = File.Create(filePath + ".tmp"))
      {
        using (MemoryStream receivedDataStream = _webClient.ReadFile(new string[] { _fileServerRoot, sourceDirectory, files[0] }))
        {
          receivedDataStream.WriteTo(receivedDataZStream);
        }
      }

      // The read-back only checks that the package deserializes; a bad download throws here and
      // stays on the server.
      using (FileStream decompressedStream = File.Open(filePath + ".tmp", FileMode.Open))
      {
        Transport.Deserialize(decompressedStream);
      }
      try
      {
        // File.Move does not overwrite, so an older copy with the same name is deleted first.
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

      // The renamed file is checked again before the server copy is moved, so the server copy
      // moves only once a readable local file exists.
      using (FileStream decompressedStream = File.Open(filePath, FileMode.Open))
      {
        Transport.Deserialize(decompressedStream);
      }
      // After this move the package is no longer listed as pending, so the local file is the only
      // copy still waiting to be patched.
      _webClient.MoveFileToDownloadedDirectory(
        new string[] { _fileServerRoot, sourceDirectory, files[0] }
      );

      return filePath;
    }

    private static string ResolveDownloadPath(string directory, string fileName)
    {
      // The trailing separator keeps a sibling such as ...\tx from matching the prefix ...\t.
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
     * Gets the total amount of bytes pending to be downloaded in all databases.
     * \return The total amount pending in bytes.
     */
    public long GetTotalPendingSize()
    {
      // -1 as source branch asks for the hierarchy of every source branch sending to this branch.
      string sourceDirectory = Path.Combine("uploaded", DirectoryHierarchyCreator.Make(_clientNetworkId, _toBranchId, -1));
      JObject jsonResponse = _webClient.GetTotalFileSizeRecursively(
          new string[] { _fileServerRoot, sourceDirectory }
      );
      foreach (KeyValuePair<string, JToken> kvp in jsonResponse)
      {
        string key = kvp.Key;
        if (key.Equals("size"))
        {
          JToken token = kvp.Value;
          // A size of -1 from the server is reported as 0, as is an answer with no "size" key.
          return token.Value<long>() == -1 ? 0 : token.Value<long>();
        }
      }
      return 0;
    }

    /**
     * Gets the amount of bytes pending to be downloaded from all tables from one
     * database.
     * \param fromBranchId Source branch id.
     * \return Dictionary of pending tables with their respective amount to be
     * downloaded in bytes.
     */
    public Dictionary<string, long> GetDbPendingTables(int fromBranchId)
    {
      Dictionary<string, long> pendingTables = new Dictionary<string, long>();
      string sourceDirectory = Path.Combine("uploaded", DirectoryHierarchyCreator.Make(_clientNetworkId, _toBranchId, fromBranchId));
      JObject jsonResponse = _webClient.GetTotalFileSizeRecursively(
          new string[] { _fileServerRoot, sourceDirectory }
      );

      foreach (KeyValuePair<string, JToken> kvp in jsonResponse)
      {
        string key = kvp.Key;
        JToken token = kvp.Value;

        if (token.Type == JTokenType.Object)
        {
          foreach (JToken item in token)
          {
            if (item is JProperty)
            {
              JProperty itemProperty = item as JProperty;
              if (itemProperty.Name.Equals("size"))
              {
                // Zero-byte tables are left out; a repeated table key would make Add throw.
                long size = long.Parse((itemProperty.Value as JValue).Value.ToString());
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
     * Gets the amount of bytes pending to be downloaded from all tables from all
     * databases pending in the server.
     * \return Dictionary of pending tables with their respective amount to be
     * downloaded in bytes.
     */
    public Dictionary<int, Dictionary<string, long>> GetAllDbPendingTables()
    {
      Dictionary<int, Dictionary<string, long>> pendingTables = new Dictionary<int, Dictionary<string, long>>();
      string sourceDirectory = Path.Combine("uploaded", DirectoryHierarchyCreator.Make(_clientNetworkId, _toBranchId, -1));
      JObject responses = _webClient.GetTotalFileSizeRecursively(
          new string[] { _fileServerRoot, sourceDirectory }
      );

      foreach (KeyValuePair<string, JToken> kvp in responses)
      {
        if (kvp.Value.Type == JTokenType.Object)
        {
          Dictionary<string, long> database = new Dictionary<string, long>();
          // Source branch keys look like "Fr-12", which gives 12; a key of another form makes
          // int.Parse throw.
          int intKey = int.Parse(kvp.Key.Replace("Fr-", ""));
          foreach (JToken item in kvp.Value)
          {
            // Only properties whose value is an object are tables; the branch's own size entry is
            // skipped.
            if (item is JProperty && (item as JProperty).Value.Type == JTokenType.Object)
            {
              var propertyItem = item as JProperty;
              string name = propertyItem.Name;
              foreach (JToken last_item in propertyItem)
              {
                JObject obj = last_item as JObject;
                foreach (KeyValuePair<string, JToken> val in obj)
                {
                  if (val.Key == "size")
                  {
                    long size = long.Parse((val.Value as JValue).Value.ToString());
                    if (size != 0)
                    {
                      // Zero-size tables are skipped, but the branch is added below even when no
                      // table remains.
                      database.Add(name, size);
                    }
                  }
                }
              }
            }
          }
          pendingTables.Add(intKey,database);
        }
      }

      return pendingTables;
    }
  }
}
