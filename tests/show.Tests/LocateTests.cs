/*
 * locate file, text and directory on a small tree: the names, extensions, filters, wildcards and
 * regular expressions they take, and the files and folders text search passes over.
 */
namespace show.Tests;

public class LocateTests
{
    // docs/report.txt, docs/sub/report_12.TXT, docs/inv_03_2024.pdf, src/a.cs with a TODO on line
    // 2, and TODO copies that text search must pass over: in node_modules, .git and a binary file.
    private static string Tree()
    {
        var root = Show.Folder();
        // Creates any missing parent folders before writing, so nested paths such as docs/sub
        // work.
        void Write(string path, string text)
        {
            var full = Path.Combine(root, path);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            System.IO.File.WriteAllText(full, text);
        }
        Write("docs/report.txt", "a");
        Write("docs/sub/report_12.TXT", "b");
        Write("docs/inv_03_2024.pdf", "c");
        // The brackets in "[this]" would be read as markup if the matched line were not escaped;
        // the test of text search checks that they are printed as written.
        Write("src/a.cs", "line\n  // TODO: fix [this]\n");
        Write("src/tests/b.txt", "TODO later\n");
        Write("src/testdata/c.cs", "nothing\n");
        Write("src/node_modules/x/d.cs", "TODO\n");
        Write("src/.git/e.cs", "TODO\n");
        Write("src/bin.cs", "TODO\0");
        return root;
    }

    [Fact]
    public void FileFindsNamesWithTheExtensionGivenWithOrWithoutItsDot()
    {
        var root = Tree();
        var output = Show.Run(["locate", "file", "report", "txt", "./docs"], root);
        // report.txt sits directly in the start folder, so its folder relative to ./docs is ".".
        Assert.Matches(@"│ report.txt +│ \. ", output);
        Assert.Matches(@"│ report_12.TXT │ sub ", output);
        Assert.Contains("2 files found.", output);
        Assert.Contains("2 files found.", Show.Run(["locate", "file", "report", ".txt"], root));
        Assert.Contains("No files found.", Show.Run(["locate", "file", "report", "pdf"], root));
    }

    [Fact]
    public void FileWildcardsCoverTheNameWithOrWithoutItsExtension()
    {
        var root = Tree();
        Assert.Contains("inv_03_2024.pdf", Show.Run(["locate", "file", "inv*_2024"], root));
        // The wildcard pattern must cover the whole name, so the leading "i" of "inv_03_2024"
        // makes "nv*_2024" fail.
        Assert.Contains("No files found.", Show.Run(["locate", "file", "nv*_2024"], root));
        var regex = Show.Run(["locate", "file", @"^report_\d+", "-r"], root);
        Assert.Contains("report_12.TXT", regex);
        Assert.Contains("1 file found.", regex);
        // File search enters node_modules and .git and does not look at content, so all 9 files
        // written by Tree are counted.
        Assert.Contains("9 files found.", Show.Run(["locate", "file", "*"], root));
    }

    [Fact]
    public void FileFilterKeepsPathsThatContainIt()
    {
        // The filter is compared without case against the full path, so "SUB" keeps only
        // docs/sub/report_12.TXT.
        var output = Show.Run(["locate", "file", "*", "txt", "./", "SUB"], Tree());
        Assert.Contains("report_12.TXT", output);
        Assert.Contains("1 file found.", output);
    }

    [Fact]
    public void TextListsMatchingLinesAndPassesOverBinaryAndRepositoryFiles()
    {
        var root = Tree();
        var output = Show.Run(["locate", "text", "TODO", "./src", "cs"], root);
        Assert.Matches(@"│ a.cs │ 2 +│ // TODO: fix \[this\] +│", output);
        Assert.Contains("1 matching line in 1 file.", output);
        Assert.Contains("2 matching lines in 2 files.", Show.Run(["locate", "text", "todo"], root));
        Assert.Contains("1 matching line in 1 file.", Show.Run(["locate", "text", "TODO*fix"], root));
        Assert.Contains("1 matching line in 1 file.", Show.Run(["locate", "text", @"fix \[", "-r"], root));
        Assert.Contains("No matching text found.", Show.Run(["locate", "text", "fix*TODO"], root));
    }

    [Fact]
    public void DirectoryListsTheFoldersWhoseNameMatches()
    {
        var root = Tree();
        var output = Show.Run(["locate", "directory", "./src", "test*"], root);
        Assert.Matches(@"│ testdata +│", output);
        Assert.Matches(@"│ tests +│", output);
        Assert.Contains("2 folders found.", output);
        // docs, docs/sub, src, src/tests, src/testdata, src/node_modules, src/node_modules/x and
        // src/.git make 8; the start folder itself is not counted.
        Assert.Contains("8 folders found.", Show.Run(["locate", "directory"], root));
    }

    [Fact]
    public void LocateReportsAnInvalidExpressionAMissingFolderAndItsUsage()
    {
        var root = Tree();
        Assert.Contains("That is not a valid regular expression:", Show.Run(["locate", "text", "(", "-r"], root));
        Assert.Contains("Directory not found.", Show.Run(["locate", "directory", "./nope"], root));
        Assert.Contains("Usage: show locate file <filename> [ext] [path] [filter]", Show.Run(["locate", "nosuch"], root));
    }
}
