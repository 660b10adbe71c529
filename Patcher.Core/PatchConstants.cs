/*
 * Names and sizes shared by the publisher and the sync client for chunk stores, manifest files and
 * the upload staging tree.
 */
namespace Patcher.Core;

public static class PatchConstants
{
    /// <summary>
    /// 1 MiB per chunk.
    /// </summary>
    public const int ChunkSize = 1_048_576;

    public const string ManifestFileName = "manifest.json";

    public const string ChunksDirectoryName = "chunks";

    public const string UploadDirectoryName = "upload";

    public const string UploadFilesDirectoryName = "files";

    public const string LocalCasDirectoryName = ".cas";

    public const string LocalStateFileName = "state.json";

    public const string ChunkExtension = ".br";
}
