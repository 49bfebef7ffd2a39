/*
 * Prints a file's details and returns its FileInfo. The FileInfo is returned even when the file is
 * missing; the result is null only when formatting throws.
 */
namespace show;

using Spectre.Console;

public class File
{

    public FileInfo? Info(string filePath)
    {
        FileInfo? fileInfo = new FileInfo(filePath);
        if (System.IO.File.Exists(filePath))
        {
            try
            {
                AnsiConsole.Write(Formatter.FormatFileInfo(new FileInfo(filePath)));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retrieving file information: " + ex.Message);
                fileInfo = null;
            }
        }
        else
        {
            Console.WriteLine("File not found.");
        }
        return fileInfo;
    }
}
