/*
 * Runs the CLI as a separate process against a TestContent folder, then checks exit codes, the
 * JSON it prints and the installed files. Most tests publish first and serve the output over a
 * local HTTP listener, while sync-local reads the output folder directly. Exit 0 means success, 2
 * a verify mismatch and 1 a failure.
 */
using System.Text.Json;
using Patcher.Core;

namespace Patcher.Tests;

public class CliTests
{
    [Fact]
    public void Status_OnEmptyFolder_ReportsNotInstalled()
    {
        using var content = new TestContent();

        // With no state file, status still exits 0 and prints a single JSON object with installed
        // and ready both false.
        var (exitCode, output) = TestContent.Cli("status", "-i", content.Install);

        Assert.Equal(0, exitCode);
        var status = JsonDocument.Parse(output).RootElement;
        Assert.False(status.GetProperty("installed").GetBoolean());
        Assert.False(status.GetProperty("ready").GetBoolean());
    }

    [Fact]
    public void Sync_InstallsFiles_ThenStatusIsReady_AndSecondSyncIsAlreadyThere()
    {
        using var content = new TestContent();
        content.Publish();
        var baseUrl = content.Serve();

        Assert.Equal(0, TestContent.Cli("sync", "-i", content.Install, "--base-url", baseUrl).ExitCode);

        AssertInstalled(content);
        var status = JsonDocument.Parse(TestContent.Cli("status", "-i", content.Install).Output).RootElement;
        Assert.True(status.GetProperty("ready").GetBoolean());
        Assert.Equal("0.0.1", status.GetProperty("contentVersion").GetString());
        // A second sync at the same version does no work and reports that it is already there.
        Assert.Contains("Already at 0.0.1", TestContent.Cli("sync", "-i", content.Install, "--base-url", baseUrl).Output);
    }

    [Fact]
    public void Verify_Passes_ThenReportsChangedFileWithExit2()
    {
        using var content = new TestContent();
        content.Publish();
        var baseUrl = content.Serve();
        TestContent.Cli("sync", "-i", content.Install, "--base-url", baseUrl);

        Assert.Equal(0, TestContent.Cli("verify", "-i", content.Install, "--base-url", baseUrl).ExitCode);

        // "SMALL" has the same five-byte length as "small" but different bytes, so verify must
        // hash the file rather than compare sizes.
        File.WriteAllText(Path.Combine(content.Install, "data", "small.txt"), "SMALL");
        var (exitCode, output) = TestContent.Cli("verify", "-i", content.Install, "--base-url", baseUrl);
        Assert.Equal(2, exitCode);
        // The mismatch line has no message or percent, because null members are left out of
        // progress JSON.
        Assert.Contains("{\"type\":\"mismatch\",\"phase\":\"verify\",\"path\":\"data/small.txt\"}", output);
    }

    [Fact]
    public void Repair_RestoresChangedFile()
    {
        using var content = new TestContent();
        content.Publish();
        var baseUrl = content.Serve();
        TestContent.Cli("sync", "-i", content.Install, "--base-url", baseUrl);
        File.WriteAllText(Path.Combine(content.Install, "data", "small.txt"), "SMALL");

        Assert.Equal(0, TestContent.Cli("repair", "-i", content.Install, "--base-url", baseUrl).ExitCode);

        AssertInstalled(content);
    }

    [Fact]
    public void SyncLocal_InstallsFromPublisherOutput()
    {
        using var content = new TestContent();
        content.Publish();

        Assert.Equal(0, TestContent.Cli("sync-local", "-i", content.Install, "--local-out", content.Output).ExitCode);

        AssertInstalled(content);
        // sync-local must also leave the saved state marked ready.
        Assert.True(ManifestIO.TryLoadState(content.Install)!.Ready);
    }

    [Fact]
    public void Sync_FailsWithExit1_WhenChunkDoesNotMatchItsHash()
    {
        using var content = new TestContent();
        content.Publish();
        // Files are sorted by path, so index 2 is nfsw.exe, a file of one chunk. Its chunk is
        // replaced with valid Brotli of other bytes, so only the hash check can catch it.
        var exeChunk = ManifestIO.TryLoad(Path.Combine(content.Output, "manifest.json"))!.Files[2].Chunks[0];
        File.WriteAllBytes(Path.Combine(content.Output, "chunks", exeChunk + ".br"), ChunkCodec.Compress("bad!"u8.ToArray()));

        var (exitCode, output) = TestContent.Cli("sync", "-i", content.Install, "--base-url", content.Serve());

        Assert.Equal(1, exitCode);
        Assert.Contains("Hash mismatch downloading " + exeChunk, output);
    }

    [Fact]
    public void Sync_FailsWithExit1_WhenManifestIsMissing()
    {
        using var content = new TestContent();

        // Serving without publishing makes the manifest request return 404, and the exception
        // shows up as an error event.
        var (exitCode, output) = TestContent.Cli("sync", "-i", content.Install, "--base-url", content.Serve());

        Assert.Equal(1, exitCode);
        Assert.Contains("{\"type\":\"error\",\"message\":\"System.Net.Http.HttpRequestException", output);
    }

    private static void AssertInstalled(TestContent content)
    {
        foreach (var file in new[] { "nfsw.exe", "data/big.bin", "data/small.txt" })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(content.Game, file)), File.ReadAllBytes(Path.Combine(content.Install, file)));
        }

        // game.log matches the *.log ignore pattern, so it is never published or installed.
        Assert.False(File.Exists(Path.Combine(content.Install, "game.log")));
    }
}
