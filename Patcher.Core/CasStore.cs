/*
 * Stores compressed chunks as flat files, each named by its hash plus the chunk extension, under
 * the install root. HasChunk and ReadCompressed find a chunk only once PutChunkAtomic has moved it
 * into place.
 */
namespace Patcher.Core;

/// <summary>
/// The install's content-addressed store of compressed chunks, under
/// <see cref="PatchConstants.LocalCasDirectoryName"/>.
/// </summary>
public sealed class CasStore
{
    private readonly string _root;

    public CasStore(string installRoot)
    {
        _root = Path.Combine(installRoot, PatchConstants.LocalCasDirectoryName);
    }

    public bool HasChunk(string hash)
    {
        return File.Exists(ChunkPath(hash));
    }

    public void PutChunkAtomic(string hash, byte[] compressedBytes)
    {
        Directory.CreateDirectory(_root);
        var path = ChunkPath(hash);
        // The chunk is written beside its final name and then moved, so an interrupted write
        // leaves only the .tmp file.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, compressedBytes);
        File.Move(tmp, path, overwrite: true);
    }

    public byte[] ReadCompressed(string hash)
    {
        return File.ReadAllBytes(ChunkPath(hash));
    }

    private string ChunkPath(string hash)
    {
        return Path.Combine(_root, hash + PatchConstants.ChunkExtension);
    }
}
