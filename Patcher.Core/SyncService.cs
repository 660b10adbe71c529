/*
 * Brings an install folder up to a published manifest. SyncAsync downloads the manifest and
 * returns early when saved state already marks this version ready. Otherwise it hashes every
 * listed file in parallel. It then downloads the compressed chunks that the missing or broken
 * files need and the local chunk store lacks, verifying each before storing it. FinishSync
 * rebuilds those files from the store, checks every listed file and records the version as ready
 * in the install state. GetStatus only reads that state and the folder, without touching the
 * network.
 */
using System.Collections.Concurrent;
using System.Net.Http;

namespace Patcher.Core;

/// <summary>
/// Client sync: fetch manifest JSON, download missing/corrupt chunks (CAS),
/// reassemble files.
/// </summary>
public static class SyncService
{
    /// <summary>
    /// maxParallel caps concurrent chunk downloads. repair skips the early exit and makes the final
    /// check hash every file.
    /// </summary>
    public static async Task SyncAsync(string installRoot, string manifestUrl, string chunksBaseUrl, bool repair, int maxParallel = 8, CancellationToken ct = default)
    {
        Directory.CreateDirectory(installRoot);
        var cas = new CasStore(installRoot);

        JsonProgress.Info("fetch-manifest", manifestUrl);
        using var http = CreateHttp();
        var manifest = await ManifestIO.DownloadAsync(manifestUrl, http, ct).ConfigureAwait(false);

        // Ensures a trailing slash, so each chunk URL is the base, the hash and .br joined
        // directly.
        if (!chunksBaseUrl.EndsWith('/'))
        {
            chunksBaseUrl += "/";
        }

        var state = ManifestIO.TryLoadState(installRoot);
        // The early exit needs all four conditions: no repair, state marked ready, the same
        // version ignoring case, and nfsw.exe present. Otherwise every file is rescanned.
        if (!repair
            && state?.Ready == true
            && string.Equals(state.ContentVersion, manifest.ContentVersion, StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(installRoot, "nfsw.exe")))
        {
            JsonProgress.Done("sync", $"Already at {manifest.ContentVersion}");
            return;
        }

        var filesToFixBag = new ConcurrentBag<ManifestFile>();
        var scanned = 0;
        var totalFiles = manifest.Files.Count;
        // Twice the core count, clamped to 8..32: 2 cores give 8, 8 cores give 16, 24 cores give
        // 32.
        var scanParallel = Math.Clamp(Environment.ProcessorCount * 2, 8, 32);

        Parallel.ForEach(
            manifest.Files,
            new ParallelOptions { MaxDegreeOfParallelism = scanParallel, CancellationToken = ct },
            file =>
            {
                var path = ToAbsolute(installRoot, file.Path);
                // Because of the && order, a missing file or a wrong length skips the costly hash.
                var ok = File.Exists(path)
                         && new FileInfo(path).Length == file.Size
                         && Hashing.Sha256File(path).Equals(file.Hash, StringComparison.OrdinalIgnoreCase);
                if (!ok)
                {
                    filesToFixBag.Add(file);
                }

                var current = Interlocked.Increment(ref scanned);
                // Reports on the first, last and every 250th file. The percent stops at 99, so the
                // scan never shows as complete.
                if (current == 1 || current == totalFiles || current % 250 == 0)
                {
                    JsonProgress.Write(new ProgressEvent
                    {
                        Type = "progress",
                        Phase = "scan",
                        Percent = totalFiles <= 0 ? 100 : Math.Min(99, 100.0 * current / totalFiles),
                        Message = $"Checking files… {current}/{totalFiles}",
                    });
                }
            });

        // ConcurrentBag has no defined order, so files are later written in no particular manifest
        // order.
        var filesToFix = filesToFixBag.ToList();

        // Collect unique chunks needed (CAS misses only).
        var neededChunks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A chunk shared by several files is fetched once, and chunks already in the local store
        // are not fetched at all.
        foreach (var file in filesToFix)
        {
            foreach (var hash in file.Chunks)
            {
                if (!cas.HasChunk(hash))
                {
                    neededChunks.Add(hash);
                }
            }
        }

        // Hashes without manifest metadata add 0, so bytesTotal can understate the download.
        var bytesTotal = neededChunks.Sum(h =>
            manifest.Chunks.TryGetValue(h, out var meta) ? meta.CompressedSize : 0L);

        JsonProgress.Info("download", $"{neededChunks.Count} chunks to fetch ({bytesTotal} bytes); {filesToFix.Count} files to write"
            + (filesToFix.Count == 0 ? " — existing install matches manifest" : ""));

        // This exit applies only when everything matched. If files need rewriting but all their
        // chunks are local, the download step runs with no work and FinishSync still rebuilds the
        // files.
        if (neededChunks.Count == 0 && filesToFix.Count == 0)
        {
            ManifestIO.SaveState(installRoot, new InstallState
            {
                ContentVersion = manifest.ContentVersion,
                Env = manifest.Env,
                LastSyncUtc = DateTime.UtcNow.ToString("O"),
                Ready = true,
            });

            JsonProgress.Done(repair ? "repair" : "sync", $"{manifest.Env} {manifest.ContentVersion} ready (0 download)");
            return;
        }

        long bytesDone = 0;
        using var gate = new SemaphoreSlim(maxParallel);

        var errors = new ConcurrentBag<string>();
        // Select is lazy: Task.WhenAll below starts one task per chunk, and the semaphore lets at
        // most maxParallel of them past the wait at a time.
        var downloadTasks = neededChunks.Select(async hash =>
        {
            // The wait sits outside try, so a cancelled wait throws out of the task and never
            // releases a slot it did not take.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (cas.HasChunk(hash))
                {
                    return;
                }

                // Decompression needs the uncompressed size, so a chunk without a positive size is
                // recorded as an error.
                if (!manifest.Chunks.TryGetValue(hash, out var meta) || meta.Size <= 0)
                {
                    errors.Add($"Chunk catalog missing size for {hash}");
                    return;
                }

                var url = chunksBaseUrl + hash + PatchConstants.ChunkExtension;
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    errors.Add($"HTTP {(int)resp.StatusCode} {url}");
                    return;
                }

                var data = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                // Chunk keys are hashes of the uncompressed bytes, so the data is decompressed to
                // check it, but the store keeps the compressed bytes as downloaded.
                var decompressed = ChunkCodec.Decompress(data, meta.Size);
                var check = Hashing.Sha256Hex(decompressed);
                if (!check.Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add($"Hash mismatch downloading {hash}");
                    return;
                }

                cas.PutChunkAtomic(hash, data);
                var done = Interlocked.Add(ref bytesDone, data.Length);
                JsonProgress.Write(new ProgressEvent
                {
                    Type = "progress",
                    Phase = "download",
                    Percent = bytesTotal <= 0 ? 100 : Math.Min(100, 100.0 * done / bytesTotal),
                    BytesDone = done,
                    BytesTotal = bytesTotal,
                    Path = hash[..Math.Min(12, hash.Length)],
                });
            }
            catch (Exception ex)
            {
                // Failures, including cancellation inside the body, are collected rather than
                // thrown so other downloads can finish. A single exception listing up to 15 of
                // them follows WhenAll.
                errors.Add($"{hash}: {ex.Message}");
            }
            finally
            {
                gate.Release();
            }
        });

        await Task.WhenAll(downloadTasks).ConfigureAwait(false);

        if (!errors.IsEmpty)
        {
            throw new InvalidOperationException("Chunk download failed:\n" + string.Join("\n", errors.Take(15)));
        }

        FinishSync(installRoot, cas, manifest, filesToFix, repair, ct);
    }

    /// <summary>
    /// Assembles the files to fix from the chunk store, checks the install, writes its state and reports done.
    /// </summary>
    internal static void FinishSync(string installRoot, CasStore cas, ContentManifest manifest, List<ManifestFile> filesToFix, bool repair, CancellationToken ct = default)
    {
        for (var i = 0; i < filesToFix.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = filesToFix[i];
            AssembleFile(installRoot, cas, manifest, file);
            JsonProgress.Write(new ProgressEvent
            {
                Type = "progress",
                Phase = "assemble",
                Percent = 100.0 * (i + 1) / filesToFix.Count,
                Path = file.Path,
                Message = "Wrote " + file.Path,
            });
        }

        JsonProgress.Write(new ProgressEvent
        {
            Type = "progress",
            Phase = "verify",
            Percent = 99,
            Message = "Verifying install…",
        });

        // Every manifest file is checked for presence and size. The full hash is compared only in
        // repair mode; files assembled above already passed a whole-file hash check.
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = manifest.Files[i];
            var path = ToAbsolute(installRoot, entry.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != entry.Size)
            {
                throw new InvalidOperationException($"Missing/size mismatch: {entry.Path}");
            }

            if (repair)
            {
                var hash = Hashing.Sha256File(path);
                if (!hash.Equals(entry.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Hash mismatch after sync: {entry.Path}");
                }
            }

            // Reports on the first, last and every 500th file.
            if (i == 0 || i + 1 == manifest.Files.Count || (i + 1) % 500 == 0)
            {
                JsonProgress.Write(new ProgressEvent
                {
                    Type = "progress",
                    Phase = "verify",
                    Percent = Math.Min(99, 100.0 * (i + 1) / manifest.Files.Count),
                    Message = $"Verifying… {i + 1}/{manifest.Files.Count}",
                });
            }
        }

        // State is written only after verification passes, so a failed or cancelled sync leaves
        // the saved state as it was.
        ManifestIO.SaveState(installRoot, new InstallState
        {
            ContentVersion = manifest.ContentVersion,
            Env = manifest.Env,
            LastSyncUtc = DateTime.UtcNow.ToString("O"),
            Ready = true,
        });

        JsonProgress.Done(repair ? "repair" : "sync", $"{manifest.Env} {manifest.ContentVersion} ready");
    }

    /// <summary>
    /// ready is true only when the saved state says so and nfsw.exe exists. Missing state yields
    /// nulls for the version, env and sync time.
    /// </summary>
    public static object GetStatus(string installRoot)
    {
        var state = ManifestIO.TryLoadState(installRoot);
        var installed = File.Exists(Path.Combine(installRoot, "nfsw.exe"));
        return new Dictionary<string, object?>
        {
            ["installRoot"] = installRoot,
            ["installed"] = installed,
            ["ready"] = state?.Ready == true && installed,
            ["contentVersion"] = state?.ContentVersion,
            ["env"] = state?.Env,
            ["lastSyncUtc"] = state?.LastSyncUtc,
        };
    }

    /// <summary>
    /// Writes into dest plus .part and moves it over dest only after the whole file's hash matches,
    /// so a failed assembly never replaces the existing file. A whole-file mismatch deletes the
    /// .part file.
    /// </summary>
    private static void AssembleFile(string installRoot, CasStore cas, ContentManifest manifest, ManifestFile file)
    {
        var dest = ToAbsolute(installRoot, file.Path);
        var directory = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temp = dest + ".part";
        using (var output = File.Create(temp))
        {
            foreach (var chunkHash in file.Chunks)
            {
                // Each chunk is rehashed after decompression, so a corrupt store entry stops
                // assembly instead of reaching the file.
                if (!manifest.Chunks.TryGetValue(chunkHash, out var meta) || meta.Size <= 0)
                {
                    throw new InvalidOperationException($"Bad chunk meta {chunkHash}");
                }

                var compressed = cas.ReadCompressed(chunkHash);
                var uncompressed = ChunkCodec.Decompress(compressed, meta.Size);
                var actual = Hashing.Sha256Hex(uncompressed);
                if (!actual.Equals(chunkHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Corrupt CAS chunk {chunkHash}");
                }

                output.Write(uncompressed, 0, uncompressed.Length);
            }
        }

        var finalHash = Hashing.Sha256File(temp);
        if (!finalHash.Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidOperationException($"Assembled hash mismatch: {file.Path}");
        }

        File.Move(temp, dest, overwrite: true);
    }

    /// <summary>
    /// Manifest paths use '/'; this maps them to the platform separator under root.
    /// </summary>
    internal static string ToAbsolute(string root, string relative)
    {
        return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// One client serves the manifest fetch and all chunk downloads, and it is disposed when
    /// SyncAsync ends. The 60-minute timeout applies to each request.
    /// </summary>
    private static HttpClient CreateHttp()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(60),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CalbeRex-ElectronPatcher/1.0");
        return client;
    }
}
