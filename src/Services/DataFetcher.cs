using AutoSync.Entities;
using AutoSync.Exceptions;
using AutoSync.Repositories;
using RestSharp.Extensions;
using System;
using System.IO;

namespace AutoSync.Services
{
  /// <summary>
  /// Fetches local changes into package files on disk without uploading them; uploading is left to
  /// DataUploader.
  /// </summary>
  public class DataFetcher : IDataFetcher
  {
    /** \brief Subdirectory of the fetched data directory */
    public const string FETCHED_SUBDIRECTORY = "fetched";

    /** \brief Associated directory of this manager where data to be fetched will be stored */
    public string FetchedDirectory { get; private set; }

    /**
     * Constructor
     * \param dataDirectory Full path of the directory where data is stored.
     **/
    public DataFetcher(string dataDirectory)
    {
      FetchedDirectory = Path.Combine(dataDirectory, FETCHED_SUBDIRECTORY);
    }

    /**
     * Fetches data from a local sychronize writer and stores it in a temporal file.
     * \param syncReader Sychronization reader from where the data to be sent is retrieved.
     * \return The latest info of the fetched data.
     */
    public DataPack CreatePackage(ISyncReader syncReader)
    {
      DataPack dataPack = syncReader.GetData();
      if(dataPack.RowCount != 0)
      {
        // Milliseconds since 1970 in UTC; a package made in the same millisecond as an earlier one
        // for this table takes the next free millisecond, so it still sorts after the earlier.
        string stamp = (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds.ToString("F0");
        string outputDirectory = Path.Combine(FetchedDirectory, syncReader.ToDatabase.Wid + "\\" + syncReader.TableNode.TableName);
        while (File.Exists(Path.Combine(outputDirectory, "sync_" + stamp + ".bin")))
          stamp = (long.Parse(stamp) + 1).ToString();
        string outputFileName = "sync_" + stamp + ".bin";
        string outputPath = Path.Combine(outputDirectory, outputFileName);
        
        System.IO.Directory.CreateDirectory(outputDirectory);

        using (MemoryStream serializedStream = Transport.Serialize(dataPack))
        {
          File.WriteAllBytes(outputPath + ".tmp", serializedStream.ReadAsBytes());
        }

        // Reading the temporary file back proves the package is readable before it gets its final
        // name.
        using (FileStream decompressedStream = File.Open(outputPath + ".tmp", FileMode.Open))
        {
          Transport.Deserialize(decompressedStream);
        }

        try
        {
          // File.Move fails when the target exists, so an earlier file with the same stamp is
          // removed first.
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
      // Removes already transmitted Wids from sync table
      syncReader.DeleteFromSyncTable(dataPack.WidList, dataPack.LastIdFromSyncTable);
      return dataPack;
    }
    
    public int GetStatus(ISyncReader syncReader)
    {
      return syncReader.GetWidCountFromSyncTable();
    }
  }
}
