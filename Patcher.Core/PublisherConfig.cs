namespace Patcher.Core;

/// <summary>
/// Settings of the publisher, read from publisher.config.json.
/// </summary>
public sealed class PublisherConfig
{
    public Dictionary<string, PublisherEnvironment> Environments { get; set; } = new();

    /// <summary>File that must be in a Workfolder before it is published.</summary>
    public string RequiredExecutable { get; set; } = "nfsw.exe";

    /// <summary>Patterns (<c>*</c>, <c>?</c>) of relative paths or file names left out of a publish.</summary>
    public List<string> Ignore { get; set; } = new();
}
