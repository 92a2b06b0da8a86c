/*
 * Turns a DataPack into a compressed JSON stream and back.
 */
using AutoSync.Entities;
using AutoSync.Helpers;
using Newtonsoft.Json;
using System.IO;

namespace AutoSync.Services
{
    public static class Transport
    {
        static Transport()
        {
            // This sets the process-wide Json.NET default, so every JsonConvert call without its
            // own settings uses the DataSet converter.
            JsonConvert
            .DefaultSettings = () => new JsonSerializerSettings
            {
                Converters = { new DataSetConverter() }
            };
        }

        public static MemoryStream Serialize(DataPack dataPack)
        {
            using(MemoryStream memoryStream = new MemoryStream())
            using(StreamWriter sw = new StreamWriter(memoryStream))
            {
                string serializedContent = JsonConvert.SerializeObject(dataPack);
                sw.Write(serializedContent);
                sw.Flush();

                // The stream is rewound so compression reads the JSON from its start.
                memoryStream.Position = 0;
                return Compressor.Compress(memoryStream);
            }
        }

        public static DataPack Deserialize(Stream inputStream)
        {
            using(StreamReader sr = new StreamReader(Compressor.Decompress(inputStream)))
            { return JsonConvert.DeserializeObject<DataPack>(sr.ReadToEnd()); }
        }
    }
}
