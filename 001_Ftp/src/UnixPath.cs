using System;

internal static class UnixPath
{
    internal const string Separator = "/";

    internal static string Combine(string path, string baseContext)
    {
        // Absolute paths ignore baseContext and come back unchanged.
        if (path.StartsWith(Separator))
        {
            return path;
        }
        // A trailing separator is dropped, so Combine("dir/", "/home") yields "/home/dir".
        if (path.EndsWith(Separator))
        {
            path = path.Substring(0, path.Length - 1);
        }
        // A separator is added only when both parts are nonempty, so an empty path returns
        // baseContext as is.
        if (!baseContext.EndsWith(Separator) && path.Length > 0 && baseContext.Length > 0)
        {
            baseContext += Separator;
        }
        return baseContext + path;
    }

    internal static string GetDirectoryName(string path)
    {
        int index = path.LastIndexOf(Separator);
        if (index == -1)
        {
            return string.Empty;
        }
        // Math.Max keeps the root, so "/file" gives "/" rather than an empty string.
        return path.Substring(0, Math.Max(index, 1));
    }

    internal static string GetFileName(string filePath)
    {
        int index = filePath.LastIndexOf(Separator);
        if (index == -1)
        {
            return filePath;
        }
        // A path ending in the separator, such as "/a/", has no file name.
        if (index + 1 == filePath.Length)
        {
            return string.Empty;
        }
        return filePath.Substring(index + 1);
    }
}
