/*
 * Calls PublisherService directly on the TestContent game. It checks the manifest, the chunk files
 * and the counts after a first and a second publish, and the errors for an unknown env or a
 * missing executable.
 */
using Patcher.Core;

namespace Patcher.Tests;

public class PublishTests
{
    [Fact]
    public void FirstPublish_WritesManifestAndChunks_WithoutIgnoredFiles()
    {
        using var content = new TestContent();

        var result = content.Publish();

        // Of the five game files, game.log and logs/today.txt are ignored, which leaves three.
        Assert.Equal(("0.0.1", 3, 3), (result.ContentVersion, result.FilesTotal, result.FilesChanged));
        var manifest = ManifestIO.TryLoad(Path.Combine(content.Output, "manifest.json"))!;
        Assert.Equal(new[] { "data/big.bin", "data/small.txt", "nfsw.exe" }, manifest.Files.Select(f => f.Path));
        var big = manifest.Files[0];
        // big.bin is ChunkSize + 1000 bytes, so it splits into a full chunk and a 1000-byte chunk.
        // Decompressing and joining them must give back the file.
        Assert.Equal(2, big.Chunks.Count);
        var joined = big.Chunks.SelectMany(hash =>
        {
            var compressed = File.ReadAllBytes(Path.Combine(content.Output, "chunks", hash + ".br"));
            return ChunkCodec.Decompress(compressed, manifest.Chunks[hash].Size);
        });
        Assert.Equal(File.ReadAllBytes(Path.Combine(content.Game, "data", "big.bin")), joined);
    }

    [Fact]
    public void SecondPublish_ReusesUnchangedFiles_AndBumpsVersion()
    {
        using var content = new TestContent();
        var first = content.Publish();
        var bigBefore = ManifestIO.TryLoad(Path.Combine(content.Output, "manifest.json"))!.Files[0];
        File.WriteAllText(Path.Combine(content.Game, "data", "small.txt"), "changed");

        var second = content.Publish();

        // Only small.txt changed, so one file and one chunk are new, and the version goes from
        // 0.0.1 to 0.0.2.
        Assert.Equal(("0.0.2", 3, 1, 1), (second.ContentVersion, second.FilesTotal, second.FilesChanged, second.ChunksAdded));
        var manifest = ManifestIO.TryLoad(Path.Combine(content.Output, "manifest.json"))!;
        Assert.Equal(bigBefore.Chunks, manifest.Files[0].Chunks);
        // The upload staging tree holds only the changed files.
        Assert.Equal(new[] { "small.txt" }, Directory.GetFiles(Path.Combine(second.UploadPath, "files", "data")).Select(Path.GetFileName));
    }

    [Fact]
    public void Publish_FailsOnUnknownEnv_AndOnMissingExecutable()
    {
        using var content = new TestContent();

        var unknown = Assert.Throws<InvalidOperationException>(() => PublisherService.Publish("Nope", content.Config));
        Assert.Contains("Unknown env 'Nope'", unknown.Message);

        File.Delete(Path.Combine(content.Game, "nfsw.exe"));
        var missing = Assert.Throws<FileNotFoundException>(() => content.Publish());
        Assert.Contains("Required executable missing", missing.Message);
    }
}
