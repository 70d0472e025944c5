namespace Valnetec.Infrastructure.Services;

internal static class ActionSafePaths
{
    /// <summary>
    /// True only for a fully qualified local path (no UNC or device prefix) in which no existing
    /// part, the path itself included, is a link or other reparse point and every existing part's
    /// attributes can be read. Parts that do not exist are skipped. Any failure gives false, never
    /// an exception, since callers treat false as "the path contains a link or is unavailable".
    /// </summary>
    public static bool IsSafeTree(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
                path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
                return false;
            for (string? part = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(part); }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
