using System.Text.Json;

namespace Patcher.Core;

/// <summary>
/// Writes progress events to standard output, one JSON object a line.
/// Console output is synchronized, so parallel loops may call it.
/// </summary>
public static class JsonProgress
{
    public static void Write(ProgressEvent e)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(e, ManifestIO.CompactJsonOptions));
    }

    public static void Info(string phase, string message)
    {
        Write(new ProgressEvent { Type = "info", Phase = phase, Message = message });
    }

    public static void Done(string phase, string message)
    {
        Write(new ProgressEvent { Type = "done", Phase = phase, Percent = 100, Message = message });
    }

    public static void Error(string message)
    {
        Write(new ProgressEvent { Type = "error", Message = message });
    }
}
