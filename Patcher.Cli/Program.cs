/*
 * Builds a command-line tool whose subcommands report, install, update, repair or hash-check a
 * game install against a manifest and its content chunks. Each handler works out where the
 * manifest and chunks are, either under base URL/App/env or in a local folder. It then hands them
 * to SyncService or LocalSync, or runs an inline hash loop. Progress and errors go out as JSON
 * events. Handlers signal failure through Environment.ExitCode: 1 for an exception, 2 for verify
 * mismatches.
 */
using System.CommandLine;
using System.Text.Json;
using Patcher.Core;

// Puts exactly one slash between segments by trimming the base's trailing slashes and both ends of
// each part, e.g. Join("a/b/", "App", "Release") gives "a/b/App/Release"; an empty part still adds
// a slash.
static string Join(string baseUrl, params string[] parts)
{
    var b = baseUrl.TrimEnd('/');
    foreach (var p in parts)
        b += "/" + p.Trim('/');
    return b;
}

var rootOption = new Option<DirectoryInfo>("--install", "Game install directory") { IsRequired = true };
rootOption.AddAlias("-i");

var baseUrlOption = new Option<string>(
    "--base-url",
    getDefaultValue: () => "https://cdn.gamesync.example/client/",
    description: "CDN client root");
var envOption = new Option<string>(
    "--env",
    getDefaultValue: () => "Release",
    description: "Release or Beta");

var statusCmd = new Command("status", "Show local install state");
statusCmd.Add(rootOption);
statusCmd.Add(envOption);
statusCmd.SetHandler((DirectoryInfo install, string env) =>
{
    // The state is printed as JSON with the shared compact serializer options.
    var s = SyncService.GetStatus(install.FullName);
    Console.WriteLine(JsonSerializer.Serialize(s, ManifestIO.CompactJsonOptions));
}, rootOption, envOption);

var syncCmd = new Command("sync", "Install or update to latest manifest (download missing chunks only)");
syncCmd.Add(rootOption);
syncCmd.Add(baseUrlOption);
syncCmd.Add(envOption);
syncCmd.SetHandler(async (DirectoryInfo install, string baseUrl, string env) =>
{
    try
    {
        var manifestUrl = Join(baseUrl, "App", env, PatchConstants.ManifestFileName);
        // Join never ends its result with a slash, so one is appended here to mark the chunk
        // location as a folder root.
        var chunkUrl = Join(baseUrl, "App", env, PatchConstants.ChunksDirectoryName) + "/";
        await SyncService.SyncAsync(install.FullName, manifestUrl, chunkUrl, repair: false);
    }
    catch (Exception ex)
    {
        // The full exception text, stack trace included, goes into the error event.
        JsonProgress.Error(ex.ToString());
        Environment.ExitCode = 1;
    }
}, rootOption, baseUrlOption, envOption);

var repairCmd = new Command("repair", "Verify file hashes and repair from chunks");
repairCmd.Add(rootOption);
repairCmd.Add(baseUrlOption);
repairCmd.Add(envOption);
repairCmd.SetHandler(async (DirectoryInfo install, string baseUrl, string env) =>
{
    try
    {
        var manifestUrl = Join(baseUrl, "App", env, PatchConstants.ManifestFileName);
        var chunkUrl = Join(baseUrl, "App", env, PatchConstants.ChunksDirectoryName) + "/";
        // Same URLs as sync; only the repair flag differs.
        await SyncService.SyncAsync(install.FullName, manifestUrl, chunkUrl, repair: true);
    }
    catch (Exception ex)
    {
        JsonProgress.Error(ex.ToString());
        Environment.ExitCode = 1;
    }
}, rootOption, baseUrlOption, envOption);

var verifyCmd = new Command("verify", "Hash-check install against remote manifest (no writes except report)");
verifyCmd.Add(rootOption);
verifyCmd.Add(baseUrlOption);
verifyCmd.Add(envOption);
verifyCmd.SetHandler(async (DirectoryInfo install, string baseUrl, string env) =>
{
    try
    {
        // This client serves only the manifest download and is disposed when the handler ends.
        using var http = new HttpClient();
        var manifestUrl = Join(baseUrl, "App", env, PatchConstants.ManifestFileName);
        var manifest = await ManifestIO.DownloadAsync(manifestUrl, http);
        int bad = 0;
        foreach (var f in manifest.Files)
        {
            // Manifest paths use forward slashes and are converted to the local separator before
            // joining them to the install root.
            var local = Path.Combine(install.FullName, f.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(local))
            {
                bad++;
                JsonProgress.Write(new ProgressEvent { Type = "mismatch", Path = f.Path, Phase = "verify" });
                continue;
            }
            var fi = new FileInfo(local);
            // The size check runs first, so a wrong-length file is reported without hashing it;
            // the hex digests compare case-insensitively.
            if (fi.Length != f.Size || !Hashing.Sha256File(local).Equals(f.Hash, StringComparison.OrdinalIgnoreCase))
            {
                bad++;
                JsonProgress.Write(new ProgressEvent { Type = "mismatch", Path = f.Path, Phase = "verify" });
            }
        }
        // One final event gives "OK" or the count, e.g. three bad files give "3 mismatches".
        JsonProgress.Done("verify", bad == 0 ? "OK" : $"{bad} mismatches");
        if (bad > 0) Environment.ExitCode = 2;
    }
    catch (Exception ex)
    {
        // Unlike the other handlers, this one reports only the message, not the stack trace.
        JsonProgress.Error(ex.Message);
        Environment.ExitCode = 1;
    }
}, rootOption, baseUrlOption, envOption);

var syncLocalCmd = new Command("sync-local", "Sync from a local publisher output directory");
syncLocalCmd.Add(rootOption);
// The manifest and chunk folder are read directly from this folder, so no base URL or env option
// applies.
var localOutOption = new Option<DirectoryInfo>("--local-out", "Use local publisher output folder instead of HTTP CDN") { IsRequired = true };
syncLocalCmd.Add(localOutOption);
syncLocalCmd.SetHandler(async (DirectoryInfo install, DirectoryInfo localOut) =>
{
    try
    {
        var manifestPath = Path.Combine(localOut.FullName, PatchConstants.ManifestFileName);
        var chunkDir = Path.Combine(localOut.FullName, PatchConstants.ChunksDirectoryName);
        await LocalSync.RunAsync(install.FullName, manifestPath, chunkDir);
    }
    catch (Exception ex)
    {
        JsonProgress.Error(ex.ToString());
        Environment.ExitCode = 1;
    }
}, rootOption, localOutOption);

var root = new RootCommand("Northgate game sync engine (chunk CAS)")
{
    statusCmd,
    syncCmd,
    repairCmd,
    verifyCmd,
    syncLocalCmd
};
// Parses args and runs the matching handler; a nonzero code from parsing takes precedence over any
// handler-set code.
var exitCode = await root.InvokeAsync(args);
// A handler reports its failure through Environment.ExitCode, which InvokeAsync does not return.
return exitCode != 0 ? exitCode : Environment.ExitCode;
