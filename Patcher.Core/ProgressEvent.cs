namespace Patcher.Core;

/// <summary>
/// One JSON line of progress output. Unset members are left out of the line.
/// </summary>
public sealed class ProgressEvent
{
    public string Type { get; set; } = "";

    public string? Phase { get; set; }

    public string? Path { get; set; }

    public string? Message { get; set; }

    public double? Percent { get; set; }

    public long? BytesDone { get; set; }

    public long? BytesTotal { get; set; }
}
