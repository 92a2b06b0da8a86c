using AutoSync.Entities;
using AutoSync.Exceptions;
using AutoSync.Repositories;
using RestSharp.Extensions;
using System.IO;
using System;
using System.Linq;
using System.Collections.Generic;

namespace AutoSync.Services
{
  /**
   * Responsible for data fetching and sending operations.
   */
  public class DataSender : IDataFetcher
  {
    /** \brief Subdirectory of the sent data directory */
    public const string FETCHED_SUBDIRECTORY = "fetched";

    /** \brief Subdirectory of the sent data directory */
    public const string UPLOADED_SUBDIRECTORY = "uploaded";    

    /** \brief Fetcher of the local database */
    protected IDataFetcher _dataFetcher;

    /** \brief Associated directory of this manager where data to be sent will be stored */
    public string FetchedDirectory { get; private set; }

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
     * \param dataDirectory full path of the directory where data is stored.
     * \param webClient Web facade for making HTTP requests at the file server.
     * \param fileServerRoot URL root of the file server.
     * \param clientNetworkId Client network Id
     * \param fromBranchId Source branch Id
     */
    public DataSender(string dataDirectory, IDataFetcher dataFetcher, IWebClient webClient, string fileServerRoot, int clientNetworkId, int fromBranchId)
    {
      FetchedDirectory = Path.Combine(dataDirectory, FETCHED_SUBDIRECTORY);
      _dataFetcher = dataFetcher;
      _webClient = webClient;
      _fileServerRoot = fileServerRoot;
      _clientNetworkId = clientNetworkId;
      _fromBranchId = fromBranchId;
    }

    /**
     * Fetches data from a local sychronize reader and publishes it to the file
     * server, deleting the file after being successfully uploaded.
     * \param syncReader Sychronization writer from where the data to be sent is retrieved.
     * \param toBranchId Destination branch id.
     * \param tableName Target name of the remote table
     */
    public long CreateAndPublishPackage(ISyncReader syncReader, int toBranchId, string tableName)
    {
      DataPack dataPack = CreatePackage(syncReader);
      string filePath = dataPack.OutputPath; //retain filepath
      long rowCount = dataPack.RowCount;
      if (rowCount > 0 && PublishTo(toBranchId, tableName, filePath) > 0)
      {
        syncReader.DeleteFromSyncTable(dataPack.WidList, dataPack.LastIdFromSyncTable);
      }

      return rowCount;
    }

    /**
     * Fetches data from a local sychronize reader and stores it in a temporal file.
     * \param syncReader Sychronization writer from where the data to be sent is retrieved.
     * \return The latest info of the fetched data.
     */
    public DataPack CreatePackage(ISyncReader syncReader)
    {
      DataPack dataPack = syncReader.GetData();
      if (dataPack.RowCount != 0)
      {
        // Milliseconds since 1970 in UTC, for example 1.5 seconds after the epoch gives "1500";
        // two packages made in the same millisecond share a name and the later replaces the
        // earlier.
        string stamp = (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds.ToString("F0");
        // Local layout is fetched\[destination database Wid]\[tableName], the same layout
        // GetDbPendingTables and RetrievePendingUpdates read.
        string outputDirectory = Path.Combine(FetchedDirectory, syncReader.ToDatabase.Wid + "\\" + syncReader.TableNode.TableName);
        string outputFileName = "sync_" + stamp + ".bin";
        string outputPath = Path.Combine(outputDirectory, outputFileName);

        System.IO.Directory.CreateDirectory(outputDirectory);

        using (MemoryStream serializedStream = Transport.Serialize(dataPack))
        {                
          File.WriteAllBytes(outputPath + ".tmp", serializedStream.ReadAsBytes());
        }

        // Reading the package back proves it can be deserialized before it is given its final
        // ".bin" name.
        using (FileStream decompressedStream = File.Open(outputPath + ".tmp", FileMode.Open))
        {
          Transport.Deserialize(decompressedStream);
        }

        try
        {
          if (File.Exists(outputPath))
          {
            File.Delete(outputPath);
          }
          File.Move(outputPath + ".tmp", outputPath);
          dataPack.OutputPath = outputPath;
        }
        catch (IOException e)
        {
          throw new ExtendedIOException(e.Message + " File is located in " + outputPath, e);
        }
      }

      return dataPack;
    }

    /**
     * Gets the amount of pending items that needs to be fetched.
     * \param syncReader Sychronization writer from where the data to be sent is retrieved.
     * \return Pending data to be sent
     */
    public int GetStatus(ISyncReader syncReader)
    {
      return syncReader.GetWidCountFromSyncTable();
    }

    /**
     * Publishes fetched data to a target branch by uploading it to the file server.
     * The file should still be pending on the client.
     * \param toBranchId Destination branch id.
     * \return Publish data size in bytes.
     */
    public long PublishTo(int toBranchId, string tableName, string outputPath)
    {
      long publishSize = 0;
      string targetDirectory = Path.Combine(
          UPLOADED_SUBDIRECTORY,
          DirectoryHierarchyCreator.Make(_clientNetworkId, toBranchId, _fromBranchId, tableName)
      );
      try
      {
        using (FileStream fileStream = new FileStream(outputPath, FileMode.Open))
        {
          publishSize = fileStream.Length;
          _webClient.CreateFile(fileStream,
            new string[] { _fileServerRoot, targetDirectory, Path.GetFileName(outputPath) }
          );
        }
      }catch(Exception ex)
      {
        File.Delete(outputPath);
        // Rethrowing with "throw ex" resets the stack trace to this line.
        throw ex;
      }

      // Removes good fetched file
      try
      {
        File.Delete(outputPath);
      }
      catch (IOException e)
      {
        throw new ExtendedIOException(e.Message + " File is located in " + outputPath, e);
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
      string sourceDirectory = Path.Combine(_dataFetcher.FetchedDirectory, toBranchId + "\\" + tableName);
      // There are no files to fetch
      if (!Directory.Exists(sourceDirectory))
      {
        return new string[0];
      }

      return Directory.GetFiles(sourceDirectory, "*.bin");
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
      // Zero when the directory does not exist.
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
        // A missing destination directory means nothing is pending, so any failure listing it
        // gives an empty result.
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
          // A file removed after listing can make Length throw; it then counts as zero.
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
        // AllDirectories also takes the database directories themselves, but these hold only table
        // directories, so only .bin files in table directories are counted. Any failure reports 0.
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
        // Every database directory gets an entry, even when all its tables are empty.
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
        // Database directory names must be integers; any other name makes int.Parse throw.
        databases.Add(int.Parse(databaseDirectory.Name), tables);
      }

      return databases;
    }
  }
}
