namespace Patcher.Core;

public sealed class PublisherEnvironment
{
    /// <summary>The game folder to publish.</summary>
    public string Workfolder { get; set; } = "";

    /// <summary>Where the manifest, the chunk files and the upload staging tree go.</summary>
    public string Output { get; set; } = "";
}
