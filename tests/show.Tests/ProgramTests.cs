/*
 * The commands that need no tool of their own: the overview, help, file, dir, drives, pc and
 * the loop that runs several commands in one call.
 */
namespace show.Tests;

public class ProgramTests
{
    [Fact]
    public void OverviewShowsTheHintAlsoWhenOnlyFlagsAreGiven()
    {
        // With no arguments at all, the run still prints the hint to use help.
        Assert.Contains("Run show help for a list of commands.", Show.Run());
        // A lone "-n" names no command, so the output still carries the same hint as an empty
        // call.
        Assert.Contains("Run show help for a list of commands.", Show.Run("-n"));
    }

    [Fact]
    public void HelpShowsOneManualFromEitherForm()
    {
        Assert.Contains("show csv <file> tail [count]", Show.Run("help", "csv"));
        // Adding "--help" after a command name prints the same manual that "help csv" prints.
        Assert.Contains("show csv <file> tail [count]", Show.Run("csv", "--help"));
    }

    [Fact]
    public void HelpOnAnUnknownTopicReportsItThenListsTheCommands()
    {
        var output = Show.Run("help", "nosuch");
        Assert.Contains("There is no command called 'nosuch'.", output);
        // "containers" is one of the command names, so finding it shows that the list of commands
        // follows the unknown-topic message.
        Assert.Contains("containers", output);
    }

    [Fact]
    public void FileShowsDetailsOrSaysItIsMissing()
    {
        var folder = Show.FolderWith("a.txt", "abc");
        var output = Show.Run(["file", "a.txt"], folder);
        Assert.Contains("a.txt", output);
        // File.WriteAllText writes UTF-8 without a byte order mark, so "abc" is exactly 3 bytes on
        // disk.
        Assert.Contains("3 bytes", output);
        Assert.Contains("File not found.", Show.Run(["file", "nope.txt"], folder));
    }

    [Fact]
    public void DirListsSubfoldersOrSaysThereAreNone()
    {
        var folder = Show.Folder();
        System.IO.Directory.CreateDirectory(Path.Combine(folder, "top", "one"));
        System.IO.Directory.CreateDirectory(Path.Combine(folder, "top", "two"));
        System.IO.File.WriteAllBytes(Path.Combine(folder, "top", "one", "data.bin"), new byte[3000]);
        var output = Show.Run(["dir", "top"], folder);
        Assert.Contains("Folder top contains 2 sub-directories.", output);
        // The 3000 bytes sit one level down, inside "one". 3000 / 1024 = 2.93, which shows as "2.9
        // KB".
        Assert.Contains("one 2.9 KB", output);
        // The empty folder "two" is named with a forward slash, relative to the working folder.
        Assert.Contains("No subdirectories found.", Show.Run(["dir", "top/two"], folder));
        Assert.Contains("Directory not found.", Show.Run(["dir", "nope"], folder));
    }

    [Fact]
    public void DrivesListsTheRootFileSystem()
    {
        var output = Show.Run("drives");
        // The pattern matches a table row whose first cell is the root "/" and whose next cell
        // starts with "Fixed".
        Assert.Matches(@"│ / +│ Fixed", output);
        Assert.Contains("Available", output);
    }

    [Fact]
    public void PcShowsOneSectionOrTheValidChoices()
    {
        var cpu = Show.Run("pc", "cpu");
        Assert.Contains("CPU", cpu);
        // Naming one section leaves out the others, while a bare "pc" shows them all.
        Assert.DoesNotContain("Operating system", cpu);
        Assert.Contains("Operating system", Show.Run("pc"));
        Assert.Contains("Use: all, os, cpu, gpu, ram, board, disk", Show.Run("pc", "nosuch"));
    }

    [Fact]
    public void SeveralCommandsRunInOrderAndAnUnknownWordIsReported()
    {
        var folder = Show.FolderWith("a.txt", "abc");
        var output = Show.Run(["drives", "file", "a.txt", "bogus"], folder);
        // "file" takes "a.txt" as its argument, so "bogus" is read as the next command. The drives
        // table prints before the file details.
        Assert.True(output.IndexOf("Fixed") < output.IndexOf("a.txt"));
        Assert.Contains("Unknown command: bogus.", output);
    }
}
