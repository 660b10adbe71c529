/*
 * Publishes one environment's Workfolder as a new content version. Publish checks the config,
 * resets the upload staging folder and loads the previous manifest. It then hashes every
 * non-ignored file in sorted relative-path order. Files whose hash and size match their previous
 * entry keep that entry. Other files are copied to staging and split into compressed chunks, each
 * written once to a content-addressed store under the output folder, and newly stored chunks are
 * staged too. Finally the chunk table is cut down to the chunks the files reference, and the
 * manifest is saved atomically and copied into staging.
 */
using System.Text.Json;

namespace Patcher.Core;

/// <summary>
/// Builds a versioned content package from a local Workfolder:
/// per-file chunks, knowledge of changed files, and an upload staging tree.
/// Unchanged files reuse the manifest from the previous publish.
/// </summary>
public static class PublisherService
{
    /// <summary>
    /// Returns the counts and paths of the run. It throws if env is not configured, the Workfolder
    /// is missing, or the required executable is absent from the Workfolder. A given
    /// versionOverride is used as is instead of the bumped version.
    /// </summary>
    public static PublishResult Publish(string env, PublisherConfig config, string? versionOverride = null)
    {
        if (!config.Environments.TryGetValue(env, out var paths))
        {
            throw new InvalidOperationException($"Unknown env '{env}'. Configure it in publisher.config.json");
        }

        if (string.IsNullOrWhiteSpace(paths.Workfolder) || !Directory.Exists(paths.Workfolder))
        {
            throw new DirectoryNotFoundException($"Workfolder not found: {paths.Workfolder}");
        }

        var requiredExe = Path.Combine(paths.Workfolder, config.RequiredExecutable);
        if (!File.Exists(requiredExe))
        {
            throw new FileNotFoundException($"Required executable missing: {requiredExe}");
        }

        // The chunk store persists across publishes, so a chunk already on disk is neither
        // rewritten nor staged again.
        Directory.CreateDirectory(paths.Output);
        var chunksStore = Path.Combine(paths.Output, PatchConstants.ChunksDirectoryName);
        Directory.CreateDirectory(chunksStore);

        var upload = Path.Combine(paths.Output, PatchConstants.UploadDirectoryName);
        var uploadChunks = Path.Combine(upload, PatchConstants.ChunksDirectoryName);
        var uploadFiles = Path.Combine(upload, PatchConstants.UploadFilesDirectoryName);
        // Staging is wiped on each run, so it holds only this publish's changed files, new chunks
        // and manifest.
        ResetDirectory(upload);
        Directory.CreateDirectory(uploadChunks);
        Directory.CreateDirectory(uploadFiles);

        var manifestPath = Path.Combine(paths.Output, PatchConstants.ManifestFileName);
        var previous = ManifestIO.TryLoad(manifestPath);
        // Entries are keyed case-insensitively by the '/'-separated relative path, the same form
        // rel takes below, so a file is matched to its previous entry regardless of case.
        var previousFiles = previous?.Files.ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase)
                            ?? new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);

        // With no previous manifest the bump starts from 0.0.0, giving 0.0.1.
        var version = versionOverride ?? BumpVersion(previous?.ContentVersion ?? "0.0.0");
        var manifest = new ContentManifest
        {
            Env = env,
            ContentVersion = version,
            ChunkSize = PatchConstants.ChunkSize,
            CreatedUtc = DateTime.UtcNow.ToString("O"),
        };

        // Keep chunk metadata for files we re-publish unchanged.
        if (previous is not null)
        {
            foreach (var kv in previous.Chunks)
            {
                manifest.Chunks[kv.Key] = kv.Value;
            }
        }

        var filesChanged = 0;
        var chunksAdded = 0;
        long uploadBytes = 0;

        // Ignore rules see the platform-style relative path, and sorting keeps the manifest's file
        // order stable between runs.
        var sourceFiles = Directory.EnumerateFiles(paths.Workfolder, "*", SearchOption.AllDirectories)
            .Select(abs => new { Abs = abs, Rel = Path.GetRelativePath(paths.Workfolder, abs) })
            .Where(x => !IgnoreRules.ShouldIgnore(x.Rel, config.Ignore))
            .OrderBy(x => x.Rel, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var scanned = 0;
        var lastScanPercent = -1;
        foreach (var item in sourceFiles)
        {
            scanned++;
            var rel = item.Rel.Replace('\\', '/');
            var scanPercent = sourceFiles.Count == 0 ? 100 : (int)(100.0 * scanned / sourceFiles.Count);
            // Progress is reported only when the whole percent changes, plus once on the last
            // file; with 1000 files that is about every tenth file.
            if (scanPercent != lastScanPercent || scanned == sourceFiles.Count)
            {
                lastScanPercent = scanPercent;
                JsonProgress.Write(new ProgressEvent
                {
                    Type = "progress",
                    Phase = "publish",
                    Percent = scanPercent,
                    Path = rel,
                    Message = $"Scanning {scanned}/{sourceFiles.Count}",
                });
            }

            long size;
            string hash;
            using (var fs = File.OpenRead(item.Abs))
            {
                size = fs.Length;
                hash = Hashing.Sha256Hex(fs);
            }

            // A file counts as unchanged only when both hash and size match. In that case its
            // previous entry, chunk list included, is reused and nothing is staged.
            if (previousFiles.TryGetValue(rel, out var prevEntry)
                && prevEntry.Hash == hash
                && prevEntry.Size == size)
            {
                manifest.Files.Add(prevEntry);
                continue;
            }

            filesChanged++;

            // Stage files/{rel} for upload.
            var uploadPath = Path.Combine(uploadFiles, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(uploadPath)!);
            File.Copy(item.Abs, uploadPath, overwrite: true);

            var built = ChunkBuilder.BuildFile(item.Abs, rel, PatchConstants.ChunkSize);
            manifest.Files.Add(new ManifestFile
            {
                Path = built.RelativePath,
                Size = built.Size,
                Hash = built.FileHash,
                Chunks = built.ChunkHashes,
            });

            // Chunk metadata is written here even when the store already has the chunk file, so
            // the table always holds sizes for every chunk of this file.
            foreach (var (hashKey, (uncompressedSize, compressed)) in built.NewChunks)
            {
                var casPath = Path.Combine(chunksStore, hashKey + PatchConstants.ChunkExtension);
                if (!File.Exists(casPath))
                {
                    // Writing under a .tmp name and then moving it means the store never holds a
                    // partly written chunk under its hash name.
                    var tmp = casPath + ".tmp";
                    File.WriteAllBytes(tmp, compressed);
                    File.Move(tmp, casPath, overwrite: true);
                    // Counts and upload bytes cover only chunks new to the store, which are
                    // exactly the chunks staged for upload.
                    chunksAdded++;
                    uploadBytes += compressed.Length;

                    var uploadChunk = Path.Combine(uploadChunks, hashKey + PatchConstants.ChunkExtension);
                    File.Copy(casPath, uploadChunk, overwrite: true);
                }

                manifest.Chunks[hashKey] = new ManifestChunk { Size = uncompressedSize, CompressedSize = compressed.Length };
            }
        }

        // Collects every chunk hash used by the final file list. Table entries left only by
        // removed or changed files are then dropped from the manifest, though their store files
        // stay on disk.
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            foreach (var chunk in file.Chunks)
            {
                referenced.Add(chunk);
            }
        }

        var pruned = new Dictionary<string, ManifestChunk>(StringComparer.OrdinalIgnoreCase);
        foreach (var hash in referenced)
        {
            if (manifest.Chunks.TryGetValue(hash, out var meta))
            {
                pruned[hash] = meta;
                continue;
            }

            // A referenced hash with no metadata must at least exist in the store. Its entry then
            // gets the on-disk compressed length and a Size of 0.
            var casPath = Path.Combine(chunksStore, hash + PatchConstants.ChunkExtension);
            if (!File.Exists(casPath))
            {
                throw new InvalidOperationException($"Missing chunk file for hash {hash}");
            }

            pruned[hash] = new ManifestChunk
            {
                Size = 0,
                CompressedSize = new FileInfo(casPath).Length,
            };
        }

        manifest.Chunks = pruned;
        // The manifest is saved before it is copied, so staging receives the same content the
        // output folder keeps for the next run's comparison.
        ManifestIO.SaveAtomic(manifestPath, manifest);
        File.Copy(manifestPath, Path.Combine(upload, PatchConstants.ManifestFileName), overwrite: true);

        var result = new PublishResult
        {
            Env = env,
            ContentVersion = version,
            FilesTotal = manifest.Files.Count,
            FilesChanged = filesChanged,
            ChunksAdded = chunksAdded,
            UploadBytes = uploadBytes,
            OutputPath = paths.Output,
            UploadPath = upload,
        };

        JsonProgress.Write(new ProgressEvent
        {
            Type = "summary",
            Phase = "publish",
            Percent = 100,
            Message = $"env={env} version={version} files={result.FilesTotal} changed={filesChanged} " +
                      $"chunksAdded={chunksAdded} uploadBytes={uploadBytes} out={paths.Output} upload={upload}",
        });

        JsonProgress.Done(
            "publish",
            $"{result.Env} {result.ContentVersion}: {result.FilesChanged} files changed, {result.ChunksAdded} chunks ({result.UploadBytes} bytes) — upload staging: {upload}");

        return result;
    }

    /// <summary>
    /// Deletes the folder with everything under it, then recreates it empty.
    /// </summary>
    private static void ResetDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }

        Directory.CreateDirectory(path);
    }

    private static string BumpVersion(string current)
    {
        var parts = current.Split('.');
        if (parts.Length >= 3 && int.TryParse(parts[2], out var patch))
        {
            parts[2] = (patch + 1).ToString();
            return string.Join('.', parts.Take(3));
        }

        if (parts.Length == 2 && int.TryParse(parts[1], out var minor))
        {
            return $"{parts[0]}.{minor + 1}.0";
        }

        return "1.0.0";
    }
}
