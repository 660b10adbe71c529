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
            if (!manifest.Chunks.TryGetValue(hash, out var meta) || meta.Size <= 0)
            {
                throw new InvalidOperationException($"Chunk catalog missing size for {hash}");
            }

            var data = await File.ReadAllBytesAsync(Path.Combine(chunkDir, hash + PatchConstants.ChunkExtension)).ConfigureAwait(false);
            if (!Hashing.Sha256Hex(ChunkCodec.Decompress(data, meta.Size)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Hash mismatch reading {hash}");
            }

            cas.PutChunkAtomic(hash, data);
        }

        for (var i = 0; i < filesToFix.Count; i++)
        {
            var file = filesToFix[i];
            SyncService.AssembleFile(installRoot, cas, manifest, file);
            JsonProgress.Write(new ProgressEvent
            {
                Type = "progress",
                Phase = "assemble",
                Percent = 100.0 * (i + 1) / filesToFix.Count,
                Path = file.Path,
                Message = "Wrote " + file.Path,
            });
        }

        // Assembled files were hash-checked as they were written; the rest must still be in place.
        foreach (var entry in manifest.Files)
        {
            var path = SyncService.ToAbsolute(installRoot, entry.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != entry.Size)
            {
                throw new InvalidOperationException($"Missing/size mismatch: {entry.Path}");
            }
        }

        ManifestIO.SaveState(installRoot, new InstallState
        {
            ContentVersion = manifest.ContentVersion,
            Env = manifest.Env,
            LastSyncUtc = DateTime.UtcNow.ToString("O"),
            Ready = true,
        });

        JsonProgress.Done("sync-local", $"{manifest.Env} {manifest.ContentVersion} ready");
    }
}
