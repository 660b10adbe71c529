namespace Patcher.Core;

/// <summary>
/// The published content of one env: every file with its chunk hashes, and the chunk catalog.
/// </summary>
public sealed class ContentManifest
{
    public string Env { get; set; } = "";

    public string ContentVersion { get; set; } = "";

    public int ChunkSize { get; set; }

    public string CreatedUtc { get; set; } = "";

    public List<ManifestFile> Files { get; set; } = new();

    public Dictionary<string, ManifestChunk> Chunks { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
