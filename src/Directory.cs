/*
 * Prints a folder's details, a table of its immediate subfolders and a chart of how the total size
 * divides among them. Every size comes from GetDirectorySize, which sums file lengths across the
 * whole tree.
 */
namespace show;

using Spectre.Console;

public class Directory
{
    public DirectoryInfo? Info(string dirPath)
    {
        DirectoryInfo? dirInfo = null;

        if (System.IO.Directory.Exists(dirPath))
        {
            try
            {
                dirInfo = new DirectoryInfo(dirPath);
                long dirSize = GetDirectorySize(dirPath);
                // Integer division reports whole megabytes, so 5,767,168 bytes show as 5.
                AnsiConsole.Write(Formatter.FormatDirectoryInfo(dirInfo, dirSize / (1024 * 1024)));
                var subDirs = GetSubDirectories(dirInfo);
                if (subDirs != null)
                {
                    long[] sizes = new long[subDirs.Length];
                    for (int i = 0; i < subDirs.Length; i++)
                    {
                        // Each subfolder is walked again in full, so every file under the folder
                        // is read twice: once here and once for the total.
                        sizes[i] = GetDirectorySize(subDirs[i].FullName);
                    }

                    // list the directories with their sizes
                    AnsiConsole.Write(Formatter.FormatSubDirectories(subDirs, sizes));
                    AnsiConsole.Write(Formatter.VisualizeDirectorySize(subDirs, sizes, dirSize));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving directory information: " + ex.Message);
            }
        }
        else
        {
            Console.WriteLine("Directory not found.");
        }
        // Null only when the path doesn't exist or the DirectoryInfo can't be created; later
        // errors are printed, but the info is still returned.
        return dirInfo;
    }

    public DirectoryInfo[]? GetSubDirectories(DirectoryInfo dir)
    {
        if (dir == null) throw new ArgumentNullException(nameof(dir));

        DirectoryInfo[]? subDirs = dir.GetDirectories();

        // An empty result becomes null with a message, so callers test for null rather than for
        // length.
        if (subDirs.Length == 0 || subDirs == null)
        {
            subDirs = null;
            Console.WriteLine("No subdirectories found.");
        }
        return subDirs;
    }

    public static long GetDirectorySize(string dirPath)
    {
        long totalSize = 0;
        try
        {
            // AttributesToSkip 0 counts hidden and system files too, and IgnoreInaccessible passes
            // over folders that can't be opened instead of stopping the walk.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            Parallel.ForEach(new DirectoryInfo(dirPath).EnumerateFiles("*", options), file =>
            {
                // Files are summed on several threads at once, so the shared total is added
                // atomically.
                Interlocked.Add(ref totalSize, file.Length);
            });
        }
        catch (UnauthorizedAccessException) { }
        return totalSize;
    }
}
