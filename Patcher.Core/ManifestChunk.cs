namespace Patcher.Core;

public sealed class ManifestChunk
{
    /// <summary>Uncompressed size.</summary>
    public int Size { get; set; }

    /// <summary>
    /// Size of the compressed chunk file; SyncService sums it to total the download.
    /// </summary>
    public long CompressedSize { get; set; }
}
