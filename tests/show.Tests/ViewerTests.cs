/*
 * csv, code, json, xml and xaml: what each shows, the header rule of csv, head and tail with their
 * line numbers, and what invalid input prints.
 */
namespace show.Tests;

public class ViewerTests
{
    [Fact]
    public void CsvNamesTheColumnsFromAHeaderAndNumbersTheTailRowsAsInTheFile()
    {
        // The quoted field "Bergen, NO" keeps its comma inside one cell.
        var folder = Show.FolderWith("people.csv", "Name,Age,City\nAnn,31,Oslo\nBob,42,\"Bergen, NO\"\nCid,29,Rome\n");
        var all = Show.Run(["csv", "people.csv"], folder);
        Assert.Matches(@"│ # │ Name │ Age │ City +│", all);
        // The header row is not counted, so Bob is data row 2.
        Assert.Matches(@"│ 2 │ Bob +│ 42 +│ Bergen, NO │", all);
        Assert.Contains("detected as the header", all);
        var tail = Show.Run(["csv", "people.csv", "tail", "2"], folder);
        // Tail keeps the numbers rows have in the whole file: Bob and Cid are 2 and 3, not 1 and
        // 2.
        Assert.Matches(@"│ 2 │ Bob", tail);
        Assert.Matches(@"│ 3 │ Cid", tail);
        Assert.DoesNotContain("Ann", tail);
        // Head 2 takes Ann and Bob, so Cid is left out.
        Assert.DoesNotContain("Cid", Show.Run(["csv", "people.csv", "head", "2"], folder));
        Assert.Contains("File not found.", Show.Run(["csv", "nope.csv"], folder));
    }

    [Theory]
    [InlineData("Name,,City")]
    [InlineData("Name,42,City")]
    [InlineData("Name,2024-01-05,City")]
    [InlineData("Name,Name,City")]
    public void CsvReadsAFirstRowThatIsNotAllDistinctTextAsData(string firstRow)
    {
        var folder = Show.FolderWith("data.csv", firstRow + "\nAnn,31,Oslo\n");
        var output = Show.Run(["csv", "data.csv"], folder);
        Assert.Matches(@"│ # │ Col 1 │ Col 2 +│ Col 3 │", output);
        // The rejected header row becomes data row 1, and the columns are named Col 1 to Col 3.
        Assert.Matches(@"│ 1 │ Name ", output);
        Assert.Contains("No header row was detected", output);
    }

    [Fact]
    public void CodeShowsHeadAndTailWithTheFilesLineNumbers()
    {
        // Twelve lines, "int v1 = 1;" through "int v12 = 12;", each ending in a newline.
        var folder = Show.FolderWith("Sample.cs", string.Join("\n", Enumerable.Range(1, 12).Select(n => $"int v{n} = {n};")) + "\n");
        var head = Show.Run(["code", "Sample.cs", "head", "2", "-n"], folder);
        // Comparing for equality shows that -n prefixes each line with its number and two spaces,
        // and that nothing else is printed.
        Assert.Equal("1  int v1 = 1;\n2  int v2 = 2;\n", head);
        var tail = Show.Run(["code", "Sample.cs", "tail", "2", "-n"], folder);
        Assert.Equal("11  int v11 = 11;\n12  int v12 = 12;\n", tail);
        // Without -n the lines are printed bare.
        Assert.Equal("int v12 = 12;\n", Show.Run(["code", "Sample.cs", "tail", "1"], folder));
    }

    [Fact]
    public void CodeShowsNothingOfAnUnknownOrMissingFile()
    {
        var folder = Show.FolderWith("notes.zzz", "secret words\n");
        var unknown = Show.Run(["code", "notes.zzz"], folder);
        Assert.Contains("There is no syntax highlighting for '.zzz' files", unknown);
        // For an unknown extension the file's contents are not printed at all.
        Assert.DoesNotContain("secret", unknown);
        Assert.Contains("File not found.", Show.Run(["code", "nope.cs"], folder));
    }

    [Fact]
    public void JsonLaysOutTextFilesAndPipedInput()
    {
        // An argument that is not a file name is parsed as JSON text and laid out with a two-space
        // indent.
        Assert.Equal("{\n  \"a\": 1,\n  \"b\": [\n    2,\n    3\n  ]\n}\n", Show.Run("json", "{\"a\":1,\"b\":[2,3]}"));
        var folder = Show.FolderWith("data.json", "{\n  // note\n  \"a\": \"café\", \"b\": [1,],\n}\n");
        // The comment and the trailing commas are accepted and dropped, and "é" is kept as it is
        // rather than escaped.
        Assert.Equal("{\n  \"a\": \"café\",\n  \"b\": [\n    1\n  ]\n}\n", Show.Run(["json", "data.json"], folder));
        Assert.Equal("4    ]\n5  }\n", Show.Run(["json", "tail", "2", "-n"], folder, "{\"b\":[1]}"));
    }

    [Fact]
    public void JsonReportsWhereItIsInvalidAndShowsTheTextAsGiven()
    {
        var output = Show.Run("json", "{\n\"a\": }");
        // Line and column count from 1: in "\"a\": }" the "}" is character 6.
        Assert.Contains("This is not valid JSON (line 2, column 6):", output);
        // After the error message, the invalid text is printed unchanged.
        Assert.EndsWith("{\n\"a\": }\n", output);
    }

    [Fact]
    public void XmlIsLaidOutWithTwoSpacesOrReportedWhenInvalid()
    {
        var folder = Show.FolderWith("a.xml", "<?xml version=\"1.0\"?><root><a x=\"1\" y=\"2\">t &amp; u</a><b/><!-- c --></root>");
        // The declaration and comment are kept, children are indented two spaces, "<b/>" becomes
        // "<b />", and "&amp;" stays escaped.
        Assert.Equal("<?xml version=\"1.0\"?>\n<root>\n  <a x=\"1\" y=\"2\">t &amp; u</a>\n  <b />\n  <!-- c -->\n</root>\n",
            Show.Run(["xml", "a.xml"], folder));
        var invalid = Show.Run("xml", "<a>\n<b></a>");
        Assert.Contains("This is not valid XML (line 2, column 6):", invalid);
        Assert.EndsWith("<a>\n<b></a>\n", invalid);
    }

    [Fact]
    public void XamlPutsEachOfSeveralAttributesOnItsOwnLine()
    {
        var output = Show.Run("xaml", "<Grid Margin=\"4\"><Button Content=\"OK\" Width=\"80\" Height=\"20\"/></Grid>");
        // Grid's single attribute stays on its tag line. Button's first attribute stays on its
        // line, and the rest align under it at column 12: four spaces plus "<Button " is 12
        // characters.
        Assert.Equal("<Grid Margin=\"4\">\n    <Button Content=\"OK\"\n            Width=\"80\"\n            Height=\"20\" />\n</Grid>\n", output);
    }
}
