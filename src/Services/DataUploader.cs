using AutoSync.Entities;
using AutoSync.Exceptions;
using AutoSync.Repositories;
using RestSharp.Extensions;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace AutoSync.Services
{
  /**
   * Responsible for data fetching and sending operations.
   */
  public class DataUploader
  {
    /** \brief Subdirectory of the uploaded data directory */
    public const string UPLOADED_SUBDIRECTORY = "uploaded";    

    /** \brief Fetcher of the local database */
    protected IDataFetcher _dataFetcher;

    /** \brief Bridge for making http connections to the file server */
    protected IWebClient _webClient;

    /** \brief URL Root of the file server. */
    protected string _fileServerRoot;

    /** \brief Id of the client network where this client belongs */
    protected int _clientNetworkId;

    /** \brief Source Branch Id */
    protected int _fromBranchId;

    /**
     * Constructor
     * \param dataFetcher Fetcher of the local database.
     * \param webClient Web facade for making HTTP requests at the file server.
     * \param fileServerRoot URL root of the file server.
     * \param clientNetworkId Client network Id
     * \param fromBranchId Source branch Id
     */
    public DataUploader(IDataFetcher dataFetcher, IWebClient webClient, string fileServerRoot, int clientNetworkId, int fromBranchId)
    {
      _dataFetcher = dataFetcher;
      _webClient = webClient;
      _fileServerRoot = fileServerRoot;
      _clientNetworkId = clientNetworkId;
      _fromBranchId = fromBranchId;
    }
    
    /**
     * Publishes fetched data to a target branch by uploading it to the file server.
     * The file should still be pending on the client.
     * \param toBranchId Destination branch id.
     * \return Publish data size in bytes.
     */
    public long PublishTo(int toBranchId, string tableName)
    {
      // Only the first pending file is uploaded per call; callers repeat until 0 is returned.
      string[] pendingFiles = RetrievePendingUpdates(toBranchId, tableName);
      if(pendingFiles.Length == 0)
      {
        return 0;
      }
      long publishSize = 0;
      string filePath = pendingFiles[0];
      string targetDirectory = Path.Combine(
          UPLOADED_SUBDIRECTORY,
          DirectoryHierarchyCreator.Make(_clientNetworkId, toBranchId, _fromBranchId, tableName)
      );
      // A failed upload throws here and keeps the local file, so the same package is sent again
      // next time.
      using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
      {
        publishSize = fileStream.Length;
        _webClient.CreateFile(fileStream,
          new string[] { _fileServerRoot, targetDirectory, Path.GetFileName(filePath) }
        );
      }

      // Removes good fetched file
      try
      {
        // The local copy is removed only after CreateFile returned without an exception.
        File.Delete(filePath);
      }
      catch (IOException e)
      {
        throw new ExtendedIOException(e.Message + " File is located in " + filePath, e);
      }

      return publishSize;
    }

    /**
     * Gets the list of pending updates
     * \param toBranchId Destination branch id
     * \param tableName Name of the destination remote table
     */
    public string[] RetrievePendingUpdates(int toBranchId, string tableName)
    {
      // Reads the layout fetched\[toBranchId]\[tableName] written by DataFetcher.
      string sourceDirectory = Path.Combine(_dataFetcher.FetchedDirectory, toBranchId + "\\" + tableName);
      // There are no files to fetch
      if (!Directory.Exists(sourceDirectory))
      {
        return new string[0];
      }

      // Names carry the time they were made, so ordinal order is the order to send them in.
      return Directory.GetFiles(sourceDirectory, "*.bin").OrderBy(x => x, System.StringComparer.Ordinal).ToArray();
    }

    /**
     * Gets the data size of the pending table associated with the source and
     * destination branch, including the table name.
     * \param toBranchId Destination branch id.
     * \param tableName Name of the target table
     * \return Table pending fetched data size size.
     */
    public long GetTableStatus(int toBranchId, string tableName)
    {
      return RetrievePendingUpdates(toBranchId, tableName).Sum(@file => new FileInfo(@file).Length);
    }

    /**
     * Gets the list of all tables ready to be uploaded for one target database.
     * The tables' stored path looks like "\\fetched\[toBranchId]\[tableName]".
     * \param toBranchId Destination branch id
     * \return Dictionary of table names and their respective pending total size. 
     */
    public Dictionary<string, long> GetDbPendingTables(int toBranchId)
    {
      string path = Path.Combine(_dataFetcher.FetchedDirectory, toBranchId.ToString());
      DirectoryInfo[] tableDirectories;
      try
      {
        // Any failure listing the directory, such as it being absent, counts as nothing pending.
        tableDirectories = new DirectoryInfo(path).GetDirectories();
      }
      catch
      {
        tableDirectories = new DirectoryInfo[0];
      }

      Dictionary<string, long> tables = new Dictionary<string, long>();
      foreach (DirectoryInfo tableDirectory in tableDirectories)
      {
        long totalSize = 0;
        foreach(FileInfo file in tableDirectory.GetFiles("*.bin", SearchOption.TopDirectoryOnly))
        {
          // A file deleted after listing can make Length throw; it then counts as zero.
          try
          {
            totalSize += file.Length;
          }
          catch
          {

          }
        }
        if (totalSize != 0)
        {
          tables.Add(tableDirectory.Name, totalSize);
        }
      }

      return tables;
    }

    /**
     * Gets the total size to be uploaded in all fetched directories (for all databases).
     * \return Total size in bytes.
     */
    public long GetTotalPendingSize()
    {
      try
      {
        // AllDirectories includes the database level, which holds only directories, so only table
        // .bin files add to the sum. Any error reports 0.
        DirectoryInfo[] tables = new DirectoryInfo(_dataFetcher.FetchedDirectory).GetDirectories("*", SearchOption.AllDirectories);
        return tables.Sum(directory =>
            directory.GetFiles("*.bin", SearchOption.TopDirectoryOnly).Sum(@file => @file.Length)
        );
      }
      catch
      {
        return 0;
      }
    }

    /**
     * Gets the list of all tables ready to be uploaded for all databases.
     * \return Dictionary of table names with their respective size to be uploaded.
     */
    public Dictionary<int, Dictionary<string, long>> GetAllDbPendingTables()
    {
      Dictionary<int, Dictionary<string, long>> databases = new Dictionary<int, Dictionary<string, long>>();
      string rootDirectory = _dataFetcher.FetchedDirectory;
      DirectoryInfo[] databaseDirectories;
      try
      {
        databaseDirectories = new DirectoryInfo(rootDirectory).GetDirectories();
      }
      catch
      {
        databaseDirectories = new DirectoryInfo[0];
      }
      foreach (DirectoryInfo databaseDirectory in databaseDirectories)
      {
        // Each database directory gets an entry even when it has no pending tables.
        DirectoryInfo[] tableDirectories = databaseDirectory.GetDirectories("*", SearchOption.TopDirectoryOnly);
        Dictionary<string, long> tables = new Dictionary<string, long>();
        foreach (DirectoryInfo tableDirectory in tableDirectories)
        {
          try
          {
            long totalSize = tableDirectory.GetFiles("*.bin", SearchOption.TopDirectoryOnly).Sum(@file => @file.Length);
            if (totalSize != 0)
            {
              tables.Add(tableDirectory.Name, totalSize);
            }
          }
          catch (System.IO.FileNotFoundException)
          {
              
          }
        }
        // Directory names must parse as integers, otherwise int.Parse throws.
        databases.Add(int.Parse(databaseDirectory.Name), tables);
      }

      return databases;
    }
  }
}
