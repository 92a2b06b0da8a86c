using Ionic.Zlib;
using System.IO;

namespace AutoSync.Services
{
  /**
   * Compressor / Decompressor helper.
   */
  public static class Compressor
  {
    /** \brief Compression level set for the transmission framework. */
    private const CompressionLevel COMPRESSION_LEVEL = CompressionLevel.BestCompression;

    /**
     * Compresses a given input stream.
     * \param inputStream Decompressed input stream.
     * \return Compressed output stream.
     */
    public static MemoryStream Compress(Stream inputStream)
    {
      MemoryStream zOutStream;
      // Compression is repeated until the result decompresses without a zlib error; this never
      // ends if every attempt fails.
      while(true)
      {
        zOutStream = _deflate(inputStream, CompressionMode.Compress);
        if (!IsCorrupted(zOutStream))
          break;
      }
      return zOutStream;
    }

    /**
     * Decompress a given compressed stream
     * \param inputStream Compressed input stream.
     * \return Decompressed output stream
     */
    public static MemoryStream Decompress(Stream inputStream)
    {
        return _deflate(inputStream, CompressionMode.Decompress);
    }

    /**
     * Deflates a given input stream according to the desired compressionMode.
     * \param inputStream Input data stream that will be deflated
     * \param compressionMode Can inflate or deflate
     * \return Output data stream resulted from the operation
     */
    private static MemoryStream _deflate(Stream inputStream, CompressionMode compressionMode)
    {
      MemoryStream outputStream = new MemoryStream();
      // The last argument leaves outputStream open when the deflate stream is closed, so it can be
      // rewound and returned.
      Stream deflateStream = new DeflateStream(outputStream, compressionMode, COMPRESSION_LEVEL, true);
      byte[] buffer = new byte[2048];
      int len;
      while ((len = inputStream.Read(buffer, 0, buffer.Length)) > 0)
      {
        deflateStream.Write(buffer, 0, len);
      }
      // Closing flushes the last compressed block; reading outputStream before this gives
      // incomplete data.
      deflateStream.Close();
      
      outputStream.Position = 0;
      // The input is rewound so the same stream can be read again, which Compress needs for each
      // retry; it must be seekable.
      inputStream.Position = 0;
      return outputStream;
    }

    private static bool IsCorrupted(MemoryStream compressedStream)
    {
      try
      {
        // Decompress rewinds compressedStream, so the stream handed back by Compress is still at
        // position 0.
        Decompress(compressedStream);
        return false;
      }
      catch (ZlibException)
      {
        return true;
      }
    }
  }
}
