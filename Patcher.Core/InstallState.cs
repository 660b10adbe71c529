/*
 * Sync status of an install, saved and loaded by ManifestIO as JSON.
 */
namespace Patcher.Core;

public sealed class InstallState
{
    public string? ContentVersion { get; set; }

    public string? Env { get; set; }

    public string? LastSyncUtc { get; set; }

    public bool Ready { get; set; }
}
