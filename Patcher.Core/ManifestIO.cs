/*
 * Serializes manifests and install state with web defaults, so names are camelCase and reads
 * ignore case, and null members are left out. A manifest is loaded from a URL or a file. A missing
 * file gives null, while a JSON null manifest raises InvalidDataException. Writes go through a
 * temp file and a move.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Patcher.Core;

/// <summary>
/// Reads and writes the manifest and the install state as camelCase JSON.
/// </summary>
public static class ManifestIO
{
    /// <summary>
    /// JsonProgress also uses these options, so progress lines and saved files follow the same
    /// naming.
    /// </summary>
    public static readonly JsonSerializerOptions CompactJsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static async Task<ContentManifest> DownloadAsync(string url, HttpClient http, CancellationToken ct = default)
    {
        using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before the body is read.
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return Parse(json, url);
    }

    public static ContentManifest? TryLoad(string path)
    {
        return File.Exists(path) ? Parse(File.ReadAllText(path), path) : null;
    }

    public static void SaveAtomic(string path, ContentManifest manifest)
    {
        WriteAtomic(path, manifest);
    }

    public static InstallState? TryLoadState(string installRoot)
    {
        var path = StatePath(installRoot);
        return File.Exists(path) ? JsonSerializer.Deserialize<InstallState>(File.ReadAllText(path), CompactJsonOptions) : null;
    }

    public static void SaveState(string installRoot, InstallState state)
    {
        WriteAtomic(StatePath(installRoot), state);
    }

    private static ContentManifest Parse(string json, string source)
    {
        return JsonSerializer.Deserialize<ContentManifest>(json, CompactJsonOptions)
               ?? throw new InvalidDataException($"Empty manifest: {source}");
    }

    private static string StatePath(string installRoot)
    {
        return Path.Combine(installRoot, PatchConstants.LocalStateFileName);
    }

    private static void WriteAtomic<T>(string path, T value)
    {
        // The value is written to a .tmp file first, so an interrupted write leaves the previous
        // file untouched.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, CompactJsonOptions));
        File.Move(tmp, path, overwrite: true);
    }
}
