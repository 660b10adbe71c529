/*
 * Reads a file in blocks of chunkSize bytes, hashing and Brotli-compressing each block. It returns
 * the ordered chunk hashes, the distinct compressed chunks and a whole-file hash taken in a second
 * pass.
 */
namespace Patcher.Core;

/// <summary>
/// Splits a file into chunks of a fixed size, each keyed by its SHA-256 and compressed.
/// </summary>
public static class ChunkBuilder
{
    public sealed record BuiltFile(
        string RelativePath,
        long Size,
        string FileHash,
        List<string> ChunkHashes,
        Dictionary<string, (int Size, byte[] Compressed)> NewChunks);

    public static BuiltFile BuildFile(string absolutePath, string relativePath, int chunkSize)
    {
        var hashes = new List<string>();
        var chunks = new Dictionary<string, (int Size, byte[] Compressed)>(StringComparer.OrdinalIgnoreCase);
        long size = 0;
        using (var fs = File.OpenRead(absolutePath))
        {
            var buffer = new byte[chunkSize];
            int read;
            // ReadAtLeast fills the buffer unless the stream ends, so every chunk but the last is
            // exactly chunkSize. For example, chunkSize + 1000 bytes gives two chunks, the second
            // of 1000 bytes, and an empty file gives none.
            while ((read = fs.ReadAtLeast(buffer, chunkSize, throwOnEndOfStream: false)) > 0)
            {
                var data = buffer[..read];
                var hash = Hashing.Sha256Hex(data);
                hashes.Add(hash);
                // A block that repeats within the file is listed twice in hashes but compressed
                // and kept once.
                chunks.TryAdd(hash, (read, ChunkCodec.Compress(data)));
                size += read;
            }
        }

        return new BuiltFile(relativePath, size, Hashing.Sha256File(absolutePath), hashes, chunks);
    }
}
