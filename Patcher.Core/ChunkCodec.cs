/*
 * Compresses chunk bytes with Brotli at the optimal level, and decompresses them into a buffer of
 * the known uncompressed size.
 */
using System.IO.Compression;

namespace Patcher.Core;

/// <summary>
/// Brotli compression of chunk files (<see cref="PatchConstants.ChunkExtension"/>).
/// </summary>
public static class ChunkCodec
{
    public static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        // The Brotli stream is disposed before ToArray so that its final block is flushed into
        // output.
        using (var brotli = new BrotliStream(output, CompressionLevel.Optimal))
        {
            brotli.Write(data);
        }

        return output.ToArray();
    }

    public static byte[] Decompress(byte[] compressed, int size)
    {
        var output = new byte[size];
        if (!BrotliDecoder.TryDecompress(compressed, output, out var written) || written != size)
        {
            throw new InvalidDataException($"Chunk does not decompress to {size} bytes");
        }

        return output;
    }
}
