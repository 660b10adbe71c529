using System.IO.Enumeration;

namespace Patcher.Core;

public static class IgnoreRules
{
    /// <summary>
    /// True where a pattern matches the whole relative path ('/'-separated) or its file name.
    /// </summary>
    public static bool ShouldIgnore(string relativePath, IEnumerable<string> patterns)
    {
        var path = relativePath.Replace('\\', '/');
        var name = Path.GetFileName(path);
        return patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, path)
                                 || FileSystemName.MatchesSimpleExpression(p, name));
    }
}
