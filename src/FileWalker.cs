/*
 * Turns a mix of file and folder paths into a flat list of image files. It recurses depth-first
 * through folders and keeps only existing files whose extension the format registry accepts.
 * Results follow input order, then enumeration order, so a file reached twice, such as one passed
 * with its folder, appears twice.
 */
using System.Collections.Generic;
using System.IO;

namespace CreativeTools;

public static class FileWalker
{
    public static List<string> ExpandToImageFiles(IEnumerable<string> paths)
    {
        var results = new List<string>();

        foreach (var path in paths)
        {
            ExpandPath(path, results);
        }

        return results;
    }

    private static void ExpandPath(string path, List<string> results)
    {
        if (Directory.Exists(path))
        {
            try
            {
                foreach (var subPath in Directory.EnumerateFileSystemEntries(path))
                {
                    ExpandPath(subPath, results);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // A folder the user may not list is skipped; what was found before it stays.
            }

            return;
        }

        if (File.Exists(path) && Conversion.FormatRegistry.IsSupportedExtension(Path.GetExtension(path)))
        {
            results.Add(path);
        }
    }
}
