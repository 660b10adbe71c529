/*
 * Summary of one publish: the version, the file and chunk counts, the upload bytes, and the output
 * and upload staging paths.
 */
namespace Patcher.Core;

public sealed class PublishResult
{
    public string Env { get; set; } = "";

    public string ContentVersion { get; set; } = "";

    public int FilesTotal { get; set; }

    public int FilesChanged { get; set; }

    public int ChunksAdded { get; set; }

    public long UploadBytes { get; set; }

    public string OutputPath { get; set; } = "";

    public string UploadPath { get; set; } = "";
}
