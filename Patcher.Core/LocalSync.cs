/*
 * Brings an install up to a manifest kept in a local folder. It finds files whose size or SHA-256
 * differ from the manifest, then copies in the chunks those files need that the local store lacks.
 * Each copied chunk is checked against its hash, and SyncService.FinishSync writes the files.
 */
namespace Patcher.Core;

/// <summary>
/// The sync of <see cref="SyncService.SyncAsync"/>, with the manifest and the chunk files read
/// from a publisher's output folder instead of HTTP.
/// </summary>
public static class LocalSync
{
    public static async Task RunAsync(string installRoot, string manifestPath, string chunkDir)
    {
        Directory.CreateDirectory(installRoot);
        var cas = new CasStore(installRoot);

        JsonProgress.Info("fetch-manifest", manifestPath);
        var manifest = ManifestIO.TryLoad(manifestPath)
                       ?? throw new FileNotFoundException($"Manifest not found: {manifestPath}");

        // Files are hashed in parallel, and AsOrdered keeps filesToFix in manifest order. The
        // length check comes first, so a file whose size already differs is never hashed.
        var filesToFix = manifest.Files.AsParallel().AsOrdered().Where(file =>
        {
            var path = SyncService.ToAbsolute(installRoot, file.Path);
            return !(File.Exists(path)
                     && new FileInfo(path).Length == file.Size
                     && Hashing.Sha256File(path).Equals(file.Hash, StringComparison.OrdinalIgnoreCase));
        }).ToList();

        var neededChunks = filesToFix.SelectMany(f => f.Chunks)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(hash => !cas.HasChunk(hash))
            .ToList();
        JsonProgress.Info("copy", $"{neededChunks.Count} chunks to copy; {filesToFix.Count} files to write");

        foreach (var hash in neededChunks)
        {
            // A chunk that is missing from the catalog, or has size zero, can't be decompressed to
            // a checked size, so the sync stops at that chunk.
            if (!manifest.Chunks.TryGetValue(hash, out var meta) || meta.Size <= 0)
            {
                throw new InvalidOperationException($"Chunk catalog missing size for {hash}");
            }

            var data = await File.ReadAllBytesAsync(Path.Combine(chunkDir, hash + PatchConstants.ChunkExtension)).ConfigureAwait(false);
            // Hashing the decompressed bytes checks the copy against the name it will be stored
            // under.
            if (!Hashing.Sha256Hex(ChunkCodec.Decompress(data, meta.Size)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Hash mismatch reading {hash}");
            }

            cas.PutChunkAtomic(hash, data);
        }

        SyncService.FinishSync(installRoot, cas, manifest, filesToFix, repair: false);
    }
}
