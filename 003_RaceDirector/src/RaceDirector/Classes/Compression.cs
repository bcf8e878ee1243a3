/*
 * Wraps raw Deflate (no gzip header) to inflate a whole file into a byte array or deflate bytes
 * into a file.
 */
using System.IO;
using System.IO.Compression;

namespace RaceDirector.Classes;

internal static class Compression
{
    public static byte[] Decompress(FileStream fileStream)
    {
        // Disposing the DeflateStream also closes the caller's FileStream, because it is not
        // opened with leaveOpen.
        using (var resultStream = new MemoryStream())
        using (var deflateStream = new DeflateStream(fileStream, CompressionMode.Decompress))
        {
            deflateStream.CopyTo(resultStream);
            return resultStream.ToArray();
        }
    }

    public static void CompressToFile(byte[] input, FileStream fileStream)
    {
        using (var inputStream = new MemoryStream(input))
        using (var deflateStream = new DeflateStream(fileStream, CompressionMode.Compress))
        {
            // The final compressed block is written when deflateStream is disposed at the end of
            // the using block.
            inputStream.CopyTo(deflateStream);
        }
    }
}
