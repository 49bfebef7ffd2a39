/*
 * The shared helpers and the viewers that Program, Pc and Ports call. RunProgram runs a command
 * line tool and hands back what it printed; MakeMatcher turns a filter into one case-blind Regex,
 * so services, apps, locate and containers all read * and ? the same way. The viewers print a
 * CSV file as a table; code, JSON, XML and XAML with VS Code Dark+ colours through one
 * highlighting path; the results of the three locate searches; and the Docker containers.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CsvHelper;
using Docker.DotNet;
using Docker.DotNet.Models;
using Spectre.Console;
using TextMateSharp.Grammars;
using TextMateSharp.Registry;

namespace show;

public class Tools
{
    // Text search passes over files bigger than this, 20 MB.
    private const long MaxTextFileSize = 20L * 1024 * 1024;

    /// <summary>
    /// Runs program with arguments and returns what it wrote to standard output. A program that
    /// can't be started or ends with a non-zero exit code gives "", which callers read as
    /// "nothing found": on a machine without lspci, RunProgram("lspci", "") is "".
    /// </summary>
    public static string RunProgram(string program, string arguments)
    {
        try
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var process = Process.Start(start);
            if (process == null) return "";
            // Standard error is drained alongside, so a program that fills that pipe can't block
            // while standard output is being read.
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            errors.Wait();
            return process.ExitCode == 0 ? output : "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Makes the case-blind Regex for a filter. Without useRegex, * is any text and ? one
    /// character, and a filter with no wildcard is found anywhere: "sql" works like "*sql*". With
    /// whole, a wildcard pattern must cover the whole text, so "lite*" matches "litestream" but
    /// not "satellite"; without it the pattern may sit anywhere in a line, so "TODO*fix" finds
    /// "// TODO: fix this". With useRegex the filter is the regular expression as given, and an
    /// invalid one throws ArgumentException.
    /// </summary>
    public static Regex MakeMatcher(string filter, bool useRegex, bool whole)
    {
        if (useRegex) return new Regex(filter, RegexOptions.IgnoreCase);
        var pattern = Regex.Escape(filter).Replace(@"\*", ".*").Replace(@"\?", ".");
        var wildcard = filter.Contains('*') || filter.Contains('?');
        return new Regex(wildcard && whole ? "^" + pattern + "$" : pattern, RegexOptions.IgnoreCase);
    }

    public static bool IsMatch(Regex matcher, string text) => matcher.IsMatch(text);

    // ------------------------------------------------------------------
    // csv
    // ------------------------------------------------------------------

    public void DisplayCSV(string path, string mode, int count)
    {
        if (!System.IO.File.Exists(path))
        {
            Console.WriteLine("File not found.");
            return;
        }
        var rows = new List<string[]>();
        // Every row is read as data here; IsHeader decides below what the first one is.
        using (var reader = CsvReader.Create(new StreamReader(path), new CsvReaderOptions { HasHeader = false }))
        {
            while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetString).ToArray());
        }
        if (rows.Count == 0)
        {
            Console.WriteLine("The file is empty.");
            return;
        }

        var header = IsHeader(rows[0]);
        var data = header ? rows.Skip(1).ToList() : rows;
        var columns = rows.Max(r => r.Length);
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        table.AddColumn(new TableColumn("[yellow]#[/]").NoWrap());
        // A data row longer than the header gets numbered names for its extra columns.
        for (int c = 0; c < columns; c++)
            table.AddColumn($"[yellow]{Markup.Escape(header && c < rows[0].Length ? rows[0][c] : $"Col {c + 1}")}[/]");

        var (first, last) = Slice(data.Count, mode, count);
        for (int i = first; i < last; i++)
        {
            var cells = new List<string> { $"[grey]{i + 1}[/]" };
            for (int c = 0; c < columns; c++) cells.Add(Markup.Escape(c < data[i].Length ? data[i][c] : ""));
            table.AddRow(cells.ToArray());
        }
        Formatter.FormatCSV(table);
        var rowCount = $"{data.Count} row{(data.Count == 1 ? "" : "s")}.";
        AnsiConsole.MarkupLine(header
            ? $"[grey]{rowCount} The first row was detected as the header, so it names the columns.[/]"
            : $"[grey]{rowCount} No header row was detected, so the columns are numbered and the first row is data.[/]");
    }

    /// <summary>
    /// The first row is a header only when every cell is text: "Name,Age,City" is a header, while
    /// "Name,,City" (an empty cell), "Name,42,City" (a number), "Name,2024-01-05,City" (a date)
    /// and "Name,Name,City" (a repeat) make it a row of data.
    /// </summary>
    private static bool IsHeader(string[] row) =>
        row.All(cell => cell.Trim() != ""
            && !double.TryParse(cell, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
            && !DateTime.TryParse(cell, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        && row.Distinct().Count() == row.Length;

    /// <summary>
    /// The rows head and tail keep, as a range of indexes: of 50 rows, "head 10" is 0 to 10 and
    /// "tail 10" is 40 to 50, so the numbers shown still count from the top of the file.
    /// </summary>
    private static (int First, int Last) Slice(int total, string mode, int count)
    {
        var first = mode == "tail" ? Math.Clamp(total - count, 0, total) : 0;
        var last = mode == "head" ? Math.Clamp(count, 0, total) : total;
        return (first, last);
    }

    // ------------------------------------------------------------------
    // code, json, xml and xaml
    // ------------------------------------------------------------------

    public void DisplayCode(string path, string mode, int count, bool lineNumbers)
    {
        if (!System.IO.File.Exists(path))
        {
            Console.WriteLine("File not found.");
            return;
        }
        var extension = Path.GetExtension(path);
        if (!WriteLines(SplitLines(System.IO.File.ReadAllText(path)), extension, mode, count, lineNumbers))
            AnsiConsole.MarkupLine($"[yellow]There is no syntax highlighting for '{Markup.Escape(extension)}' files, so the file is not shown.[/]");
    }

    /// <summary>
    /// Shows JSON laid out with 2-space indents. Comments and trailing commas are accepted, and the
    /// comments are dropped: {"a":1, /* note */} becomes three lines, "{", "  "a": 1" and "}".
    /// Invalid JSON is reported with its line and column and shown as it was given.
    /// </summary>
    public void DisplayJson(string content, string mode, int count, bool lineNumbers)
    {
        var text = ReadContent(content);
        var shown = text;
        try
        {
            using var document = JsonDocument.Parse(text,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            using var stream = new MemoryStream();
            // The relaxed encoder leaves text such as "café" or "<b>" as it is, where the default
            // would write \u00E9 and \u003Cb\u003E.
            using (var writer = new Utf8JsonWriter(stream,
                       new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                document.WriteTo(writer);
            }
            shown = Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException e)
        {
            // The reader counts from 0 and puts its position at the end of the message:
            // "... LineNumber: 2 | BytePositionInLine: 4." is line 3, column 5.
            var reason = Regex.Replace(e.Message, @"\s*LineNumber:.*$", "");
            AnsiConsole.MarkupLine($"[red]This is not valid JSON (line {e.LineNumber + 1}, column {e.BytePositionInLine + 1}):[/] {Markup.Escape(reason)}");
        }
        WriteLines(SplitLines(shown), ".json", mode, count, lineNumbers);
    }

    /// <summary>
    /// Shows XML laid out with 2-space indents, or XAML with 4-space indents and each attribute of
    /// an element on its own line. Spaces between tags are not kept. Invalid input is reported with
    /// its line and column and shown as it was given.
    /// </summary>
    public void DisplayXml(string content, string mode, int count, bool isXaml, bool lineNumbers)
    {
        var text = ReadContent(content);
        List<string> lines;
        try
        {
            var document = XDocument.Parse(text);
            lines = document.Declaration == null ? [] : [document.Declaration.ToString()];
            foreach (var node in document.Nodes()) Layout(node, "", isXaml, lines);
        }
        catch (XmlException e)
        {
            // The position is printed in front, so the one at the end of the message goes:
            // "Unexpected end of file. Line 1, position 7." keeps "Unexpected end of file.".
            var reason = Regex.Replace(e.Message, @"\s*Line \d+, position \d+\.$", "");
            AnsiConsole.MarkupLine($"[red]This is not valid {(isXaml ? "XAML" : "XML")} (line {e.LineNumber}, column {e.LinePosition}):[/] {Markup.Escape(reason)}");
            lines = SplitLines(text);
        }
        WriteLines(lines, ".xml", mode, count, lineNumbers);
    }

    /// <summary>
    /// Adds one node to lines at the given indent. An element holding only text stays on one line,
    /// and one without content closes itself. For XAML, an element with several attributes puts
    /// each on its own line, lined up under the first:
    ///     &lt;Button Content="OK"
    ///             Width="80" /&gt;
    /// while &lt;Grid Margin="4"&gt; keeps its single attribute beside its name.
    /// </summary>
    private static void Layout(XNode node, string indent, bool isXaml, List<string> lines)
    {
        if (node is not XElement element)
        {
            lines.Add(indent + node.ToString().Trim());
            return;
        }
        var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);
        var name = string.IsNullOrEmpty(prefix) ? element.Name.LocalName : prefix + ":" + element.Name.LocalName;
        var attributes = element.Attributes().Select(a => a.ToString()).ToList();
        if (isXaml && attributes.Count > 1)
        {
            lines.Add($"{indent}<{name} {attributes[0]}");
            var under = indent + new string(' ', name.Length + 2);
            lines.AddRange(attributes.Skip(1).Select(a => under + a));
        }
        else
        {
            lines.Add($"{indent}<{name}{string.Concat(attributes.Select(a => " " + a))}");
        }

        var children = element.Nodes().ToList();
        if (children.Count == 0)
        {
            lines[^1] += " />";
        }
        else if (children.All(child => child is XText))
        {
            lines[^1] += ">" + string.Concat(children) + $"</{name}>";
        }
        else
        {
            lines[^1] += ">";
            foreach (var child in children) Layout(child, indent + (isXaml ? "    " : "  "), isXaml, lines);
            lines.Add($"{indent}</{name}>");
        }
    }

    // An existing file's text, or else the content itself, which is JSON or XML typed or piped in.
    private static string ReadContent(string content) =>
        System.IO.File.Exists(content) ? System.IO.File.ReadAllText(content) : content;

    // One trailing line break ends the last line rather than starting an empty one.
    private static List<string> SplitLines(string text) =>
        text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();

    /// <summary>
    /// Colours each line as Spectre markup with the VS Code Dark+ theme, using the grammar that
    /// belongs to extension (".cs", ".json", ".xml" ...); null when there is none. Every token gets
    /// the foreground of the first theme rule that sets one, so in C# the keyword "class" becomes
    /// [#569CD6]class[/]. The tokenizer's state runs from line to line, so a comment opened on one
    /// line is still a comment on the next.
    /// </summary>
    private static List<string>? Highlight(IEnumerable<string> lines, string extension)
    {
        var options = new RegistryOptions(ThemeName.DarkPlus);
        var scope = options.GetScopeByExtension(extension);
        if (scope == null) return null;
        var registry = new Registry(options);
        var grammar = registry.LoadGrammar(scope);
        if (grammar == null) return null;
        var theme = registry.GetTheme();
        IStateStack? state = null;
        var result = new List<string>();
        foreach (var line in lines)
        {
            var tokens = grammar.TokenizeLine(line, state, TimeSpan.MaxValue);
            state = tokens.RuleStack;
            var markup = new StringBuilder();
            foreach (var token in tokens.Tokens)
            {
                var start = Math.Min(token.StartIndex, line.Length);
                var text = Markup.Escape(line[start..Math.Min(token.EndIndex, line.Length)]);
                var colour = theme.Match(token.Scopes).Select(rule => rule.foreground).FirstOrDefault(f => f > 0);
                markup.Append(colour > 0 && text != "" ? $"[{theme.GetColor(colour)}]{text}[/]" : text);
            }
            result.Add(markup.ToString());
        }
        return result;
    }

    /// <summary>
    /// Prints the lines head or tail keeps, highlighted by the grammar of extension; false, with
    /// nothing printed, when there is no such grammar. Only the lines up to the last one shown are
    /// highlighted, from the top, since each line's colours depend on the lines before it. With line
    /// numbers, "tail 3" of a 50-line file shows 48, 49 and 50.
    /// </summary>
    private static bool WriteLines(List<string> lines, string extension, string mode, int count, bool lineNumbers)
    {
        var (first, last) = Slice(lines.Count, mode, count);
        var shown = Highlight(lines.Take(last), extension);
        if (shown == null) return false;
        var width = last.ToString().Length;
        for (int i = first; i < last; i++)
            AnsiConsole.MarkupLine(lineNumbers ? $"[grey]{(i + 1).ToString().PadLeft(width)}[/]  {shown[i]}" : shown[i]);
        return true;
    }

    // ------------------------------------------------------------------
    // locate
    // ------------------------------------------------------------------

    /// <summary>
    /// locate file &lt;name&gt; [ext] [path] [filter]. A name with a wildcard must cover the file's
    /// name with or without its extension, so "inv*_2024" finds "inv_03_2024.pdf". ext is given
    /// with or without its dot, and filter keeps files whose full path contains it.
    /// </summary>
    public void DisplayLocate(string name, string ext, string path, string filter, bool useRegex)
    {
        var matcher = Matcher(name, useRegex, true);
        var root = StartFolder(path);
        if (matcher == null || root == null) return;
        var found = Folders(root, false).SelectMany(FilesIn)
            .Where(f => IsMatch(matcher, f.Name) || IsMatch(matcher, Path.GetFileNameWithoutExtension(f.Name)))
            .Where(f => HasExtension(f, ext))
            .Where(f => f.FullName.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).ToList();
        if (found.Count == 0)
        {
            Console.WriteLine("No files found.");
            return;
        }
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        table.AddColumn("[yellow]File[/]");
        table.AddColumn("[yellow]Folder[/]");
        table.AddColumn(new TableColumn("[yellow]Size[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]Last Write[/]").NoWrap());
        foreach (var file in found)
            table.AddRow($"[cyan]{Markup.Escape(file.Name)}[/]", Markup.Escape(Path.GetRelativePath(root.FullName, file.DirectoryName!)),
                Formatter.FormatSize(file.Length), $"[grey]{file.LastWriteTime}[/]");
        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"[grey]{found.Count} file{(found.Count == 1 ? "" : "s")} found.[/]");
    }

    /// <summary>
    /// locate text &lt;text&gt; [path] [ext]: every line that holds the text, with the file, the
    /// line number and the match highlighted. Binary files (any NUL byte), files over 20 MB and the
    /// .git and node_modules folders are passed over.
    /// </summary>
    public void DisplayLocateText(string text, string path, string ext, bool useRegex)
    {
        var matcher = Matcher(text, useRegex, false);
        var root = StartFolder(path);
        if (matcher == null || root == null) return;
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        table.AddColumn("[yellow]File[/]");
        table.AddColumn(new TableColumn("[yellow]Line[/]").NoWrap());
        table.AddColumn("[yellow]Text[/]");
        int files = 0, matches = 0;
        var candidates = Folders(root, true).SelectMany(FilesIn)
            .Where(f => f.Length <= MaxTextFileSize)
            .Where(f => HasExtension(f, ext))
            .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase);
        foreach (var file in candidates)
        {
            byte[] bytes;
            try { bytes = System.IO.File.ReadAllBytes(file.FullName); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            if (Array.IndexOf(bytes, (byte)0) >= 0) continue;
            using var reader = new StreamReader(new MemoryStream(bytes));
            var lines = SplitLines(reader.ReadToEnd());
            var shownFile = false;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!IsMatch(matcher, lines[i])) continue;
                // The file's name is written once, on the row of its first match.
                table.AddRow(shownFile ? "" : $"[cyan]{Markup.Escape(Path.GetRelativePath(root.FullName, file.FullName))}[/]",
                    $"[grey]{i + 1}[/]", MarkMatches(matcher, lines[i].Trim()));
                shownFile = true;
                matches++;
            }
            if (shownFile) files++;
        }
        if (matches == 0)
        {
            Console.WriteLine("No matching text found.");
            return;
        }
        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"[grey]{matches} matching line{(matches == 1 ? "" : "s")} in {files} file{(files == 1 ? "" : "s")}.[/]");
    }

    // The line as markup with each match on a yellow background: in "a TODO b" the TODO is marked.
    private static string MarkMatches(Regex matcher, string line)
    {
        var markup = new StringBuilder();
        var at = 0;
        foreach (Match match in matcher.Matches(line))
        {
            if (match.Length == 0) continue;
            markup.Append(Markup.Escape(line[at..match.Index]));
            markup.Append($"[black on yellow]{Markup.Escape(match.Value)}[/]");
            at = match.Index + match.Length;
        }
        return markup.Append(Markup.Escape(line[at..])).ToString();
    }

    // locate directory [path] [pattern]: every folder below path, or those whose name matches.
    public void DisplayLocateDirectory(string path, string pattern, bool useRegex)
    {
        var matcher = pattern == "" ? null : Matcher(pattern, useRegex, true);
        var root = StartFolder(path);
        if ((pattern != "" && matcher == null) || root == null) return;
        var found = Folders(root, false).Skip(1)
            .Where(d => matcher == null || IsMatch(matcher, d.Name))
            .OrderBy(d => d.FullName, StringComparer.OrdinalIgnoreCase).ToList();
        if (found.Count == 0)
        {
            Console.WriteLine("No folders found.");
            return;
        }
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        table.AddColumn("[yellow]Folder[/]");
        table.AddColumn(new TableColumn("[yellow]Last Write[/]").NoWrap());
        foreach (var folder in found)
            table.AddRow($"[cyan]{Markup.Escape(Path.GetRelativePath(root.FullName, folder.FullName))}[/]", $"[grey]{folder.LastWriteTime}[/]");
        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"[grey]{found.Count} folder{(found.Count == 1 ? "" : "s")} found.[/]");
    }

    // ext is given with or without its dot: "cs" and ".cs" both keep "a.cs" and "B.CS", "" keeps all.
    private static bool HasExtension(FileInfo file, string ext) =>
        ext == "" || file.Extension.Equals("." + ext.TrimStart('.'), StringComparison.OrdinalIgnoreCase);

    // The matcher, or null after printing the same message Pc prints for an invalid expression.
    private static Regex? Matcher(string filter, bool useRegex, bool whole)
    {
        try { return MakeMatcher(filter, useRegex, whole); }
        catch (ArgumentException e)
        {
            AnsiConsole.MarkupLine($"[red]That is not a valid regular expression:[/] {Markup.Escape(e.Message)}");
            return null;
        }
    }

    // The folder a search starts in, the current one when path is "", or null once "Directory not
    // found." is printed.
    private static DirectoryInfo? StartFolder(string path)
    {
        var folder = new DirectoryInfo(path == "" ? "." : path);
        if (folder.Exists) return folder;
        Console.WriteLine("Directory not found.");
        return null;
    }

    /// <summary>
    /// The start folder and every folder below it, passing over those that can't be opened. With
    /// skipRepositories the .git and node_modules folders are not entered at all.
    /// </summary>
    private static IEnumerable<DirectoryInfo> Folders(DirectoryInfo root, bool skipRepositories)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            yield return folder;
            DirectoryInfo[] inside;
            try { inside = folder.GetDirectories(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var sub in inside)
                if (!(skipRepositories && sub.Name is ".git" or "node_modules")) pending.Push(sub);
        }
    }

    private static FileInfo[] FilesIn(DirectoryInfo folder)
    {
        try { return folder.GetFiles(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    // ------------------------------------------------------------------
    // containers
    // ------------------------------------------------------------------

    /// <summary>
    /// Every container, running or stopped, from the engine at DOCKER_HOST, or at the platform's
    /// own endpoint when it is not set. The filter is matched as a whole name against the name,
    /// the image and the ID, so "web*" finds "web-1" and "nginx" finds any container built from it.
    /// </summary>
    public async Task DisplayContainers(string filter)
    {
        var matcher = filter == "" ? null : MakeMatcher(filter, false, true);
        var host = Environment.GetEnvironmentVariable("DOCKER_HOST");
        IList<ContainerListResponse> containers;
        try
        {
            using var configuration = string.IsNullOrEmpty(host)
                ? new DockerClientConfiguration()
                : new DockerClientConfiguration(new Uri(host));
            using var client = configuration.CreateClient();
            containers = await client.Containers.ListContainersAsync(new ContainersListParameters { All = true });
        }
        catch (Exception e)
        {
            AnsiConsole.MarkupLine($"[red]Could not reach Docker.[/] Docker must be running (Docker Desktop on Windows and macOS), or DOCKER_HOST must point at it. [grey]{Markup.Escape(e.Message)}[/]");
            return;
        }

        var shown = containers.Select(c => (Container: c, Name: (c.Names?.FirstOrDefault() ?? "").TrimStart('/')))
            .Where(c => matcher == null || IsMatch(matcher, c.Name) || IsMatch(matcher, c.Container.Image ?? "") || IsMatch(matcher, c.Container.ID ?? ""))
            .ToList();
        if (shown.Count == 0)
        {
            Console.WriteLine(filter == "" ? "No containers found." : $"No containers match '{filter}'.");
            return;
        }
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        foreach (var column in new[] { "Name", "Image", "State", "Status", "Ports", "Mounts" })
            table.AddColumn($"[yellow]{column}[/]");
        table.AddColumn(new TableColumn("[yellow]ID[/]").NoWrap());
        foreach (var (container, name) in shown)
        {
            var state = container.State ?? "";
            var stateColour = state == "running" ? "green" : state == "exited" ? "red" : "yellow";
            // A published port reads "0.0.0.0:8080->80/tcp", one only exposed inside "80/tcp".
            var ports = string.Join(", ", (container.Ports ?? []).Select(p =>
                p.PublicPort > 0 ? $"{p.IP}:{p.PublicPort}->{p.PrivatePort}/{p.Type}" : $"{p.PrivatePort}/{p.Type}"));
            var id = container.ID ?? "";
            table.AddRow($"[cyan]{Markup.Escape(name)}[/]", Markup.Escape(container.Image ?? ""),
                $"[{stateColour}]{Markup.Escape(state)}[/]", Markup.Escape(container.Status ?? ""),
                Markup.Escape(ports == "" ? "-" : ports), (container.Mounts?.Count ?? 0).ToString(),
                $"[grey]{Markup.Escape(id[..Math.Min(12, id.Length)])}[/]");
        }
        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"[grey]{shown.Count} container{(shown.Count == 1 ? "" : "s")}, {shown.Count(c => c.Container.State == "running")} running.[/]");
    }
}
