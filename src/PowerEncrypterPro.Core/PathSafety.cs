/*
 * Walks a full path from its root one segment at a time and throws an IOException at the first
 * existing segment marked as a reparse point. The walk stops at the first segment that does not
 * exist, so a destination still to be created passes.
 */
using System.IO;

namespace PowerEncrypterPro.Core;

internal static class PathSafety
{
    public static void RejectReparsePointsInExistingPath(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath)
            ?? throw new IOException("The path has no filesystem root.");
        var current = root;
        var relative = fullPath[root.Length..];
        var segments = relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var segment in segments)
        {
            current = Path.Combine(current, segment);
            if (!File.Exists(current) && !Directory.Exists(current))
                break;

            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse points are not allowed in source or destination paths: " + current);
        }
    }
}
