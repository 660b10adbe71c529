namespace Patcher.Core;

public sealed class ManifestFile
{
    /// <summary>Path relative to the install root, '/'-separated.</summary>
    public string Path { get; set; } = "";

    public long Size { get; set; }

    public string Hash { get; set; } = "";

    /// <summary>Chunk hashes in file order.</summary>
    public List<string> Chunks { get; set; } = new();
}
