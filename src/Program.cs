/*
 * Parses the command line and passes each command to the show classes, which print their results
 * to the console. The -n and -r flags are read and stripped from args first, so they may stand
 * anywhere. The loop then walks the remaining words. Each case peeks at args[i + 1] for its
 * arguments and moves i past every word it consumes, so several commands can run in one call, in
 * order. The File, Directory, Drive and Tools instances are created once and shared by every
 * command in the run, while Pc, Ports and Network are made fresh per command.
 */
using show;

class Program
{
    static async Task Main(string[] args)
    {
        show.File f = new show.File();
        show.Directory d = new show.Directory();
        Drive drives = new Drive();
        Tools tools = new Tools();

        // -n / --lines enables line numbers on code, json and xml output
        var lineNumbers = args.Contains("-n") || args.Contains("--lines");
        // Dropping the flag words here keeps them from being read as commands or arguments later;
        // for example "show -n code a.cs" leaves ["code", "a.cs"] with lineNumbers true.
        args = args.Where(a => a is not ("-n" or "--lines")).ToArray();
        // -r / --regex makes locate treat patterns as regular expressions instead of * and ? wildcards
        var useRegex = args.Contains("-r") || args.Contains("--regex");
        args = args.Where(a => a is not ("-r" or "--regex")).ToArray();
        // Empty args also covers a call made only of flags, such as "show -n", since those words
        // were already removed.
        if (args.Length == 0)
        {
            Formatter.DisplayShowInfo();
            Spectre.Console.AnsiConsole.MarkupLine("\nRun [cyan]show help[/] for a list of commands.");
            return;
        }

        var command = args[0];
        if (command is "help" or "--help" or "-h" or "/?")
        {
            new Help().Display(args.Length > 1 ? args[1] : "");
            return;
        }
        // A help flag anywhere after the first word shows help for the first word and runs nothing
        // else; "show csv data.csv -h" shows csv help and never opens the file.
        if (args.Skip(1).Any(a => a is "--help" or "-h" or "/?"))
        {
            new Help().Display(args[0]);
            return;
        }

        // Each case advances i itself, so "show file a.txt dir src" runs file on a.txt and then
        // dir on src in one pass.
        for (int i = 0; i < args.Length; i++)
        {
            command = args[i];

            switch (command)
            {
                case "file":
                    // With no argument left the case does nothing, and the loop ends because i is
                    // already the last index.
                    if (i + 1 >= args.Length) break;
                    f.Info(args[i + 1]);
                    i++;
                    break;
                case "dir":
                    if (i + 1 >= args.Length) break;
                    d.Info(args[i + 1]);
                    i++;
                    break;
                case "csv":
                    if (i + 1 >= args.Length) break;
                    var csv = args[i + 1];
                    var csvMode = "all";
                    int csvCount = 10;
                    i++;
                    // Mode and count are both optional and checked in order. "csv data.csv tail 5"
                    // gives tail with 5 rows and moves i three places. If the word after the mode
                    // doesn't parse as a number, it is left for the loop, which then reads it as
                    // the next command.
                    if ((i + 1 < args.Length) && (args[i + 1] == "head" || args[i + 1] == "tail"))
                    {
                        csvMode = args[i + 1];
                        i++;
                        if ((i + 1 < args.Length) && int.TryParse(args[i + 1], out var csvParsed))
                        {
                            csvCount = csvParsed;
                            i++;
                        }
                    }
                    tools.DisplayCSV(csv, csvMode, csvCount);
                    break;
                case "code":
                    if (i + 1 >= args.Length) break;
                    var code = args[i + 1];
                    var codeMode = "all";
                    // Code defaults to 20 lines, where csv defaults to 10 rows.
                    int codeCount = 20;
                    i++;
                    if ((i + 1 < args.Length) && (args[i + 1] == "head" || args[i + 1] == "tail"))
                    {
                        codeMode = args[i + 1];
                        i++;
                        if ((i + 1 < args.Length) && int.TryParse(args[i + 1], out var codeParsed))
                        {
                            codeCount = codeParsed;
                            i++;
                        }
                    }
                    tools.DisplayCode(code, codeMode, codeCount, lineNumbers);
                    break;
                case "json" or "xaml" or "xml":
                    var textCommand = args[i];
                    string content = "";
                    string jsonMode = "all";
                    int jsonCount = 20;

                    // the argument may be a file or raw text; when absent the content comes from stdin
                    if (i + 1 < args.Length && !(Console.IsInputRedirected && args[i + 1] is "head" or "tail"))
                    {
                        content = args[i + 1];
                        i++;
                    }
                    else if (Console.IsInputRedirected)
                    {
                        content = Console.In.ReadToEnd();
                    }
                    else
                    {
                        Console.WriteLine("Usage: show " + textCommand + " <file or text>");
                        break;
                    }

                    if ((i + 1 < args.Length) && (args[i + 1] == "head" || args[i + 1] == "tail"))
                    {
                        jsonMode = args[i + 1];
                        i++;

                        if ((i + 1 < args.Length) && int.TryParse(args[i + 1], out var jsonParsed))
                        {
                            jsonCount = jsonParsed;
                            i++;
                        }
                    }

                    // xaml and xml both go to DisplayXml, and the boolean tells them apart.
                    if (textCommand == "json")
                    {
                        tools.DisplayJson(content, jsonMode, jsonCount, lineNumbers);
                    }
                    else
                    {
                        tools.DisplayXml(content, jsonMode, jsonCount, textCommand == "xaml", lineNumbers);
                    }
                    break;
                case "locate":
                    // locate file <filename> [ext] [path] [filter] | locate text <snippet> [path] [ext] | locate directory [path] [pattern]
                    var scope = i + 1 < args.Length ? args[i + 1] : "";
                    var isFileOrText = scope == "file" || scope == "text";
                    // file and text need a word after the scope, but directory needs none; any
                    // other scope, including a missing one, prints usage.
                    if ((!isFileOrText && scope != "directory") || (isFileOrText && i + 2 >= args.Length))
                    {
                        Console.WriteLine("Usage: show locate file <filename> [ext] [path] [filter]");
                        Console.WriteLine("       show locate text <text> [path] [ext]");
                        Console.WriteLine("       show locate directory [path] [pattern]");
                        Console.WriteLine("       add -r to use a regular expression instead of * and ? wildcards");
                        break;
                    }
                    var text = "";
                    var filter = "";
                    var ext = "";
                    var path = "";
                    // Steps past the scope word, and the next line steps past the search word for
                    // file and text.
                    i++;
                    if (isFileOrText) { text = args[i + 1]; i++; }

                    // the remaining arguments are classified by whether they look like a path, rather than by position
                    int remaining = scope == "file" ? 3 : 2;
                    foreach (var word in args.Skip(i + 1).Take(remaining))
                    {
                        // The first path-like word goes to ext. For file and text, the first other
                        // word goes to filter and any further word to path. For directory,
                        // non-path words go to text, and the last one wins. For example "locate
                        // file report . txt" gives text "report", ext "." and filter "txt".
                        var qualifier = LooksLikeQualifier(word);
                        if (qualifier && ext == "") ext = word;
                        else if (scope == "directory") text = word;
                        else if (!qualifier && filter == "") filter = word;
                        else path = word;
                        i++;
                    }

                    if (scope == "file")
                    {
                        tools.DisplayLocate(text, filter, ext, path, useRegex);
                    }
                    else if (scope == "text")
                    {
                        // The path-like word in ext is passed before filter here, the reverse of
                        // the order used for file.
                        tools.DisplayLocateText(text, ext, filter, useRegex);
                    }
                    else
                    {
                        // For directory, the path-like word and the last other word are the only
                        // inputs.
                        tools.DisplayLocateDirectory(ext, text, useRegex);
                    }
                    break;
                case "drives":
                    drives.DisplayDrives();
                    break;
                case "containers":
                    string containerMode = "";
                    // Whatever word follows is taken as the mode, even when it is another command
                    // name.
                    if (i + 1 < args.Length)
                    {
                        containerMode = args[i + 1];
                        i++;
                    }
                    await tools.DisplayContainers(containerMode);
                    break;
                case "apps" or "services":
                    // the mode may be a status filter or a regular expression matched against app/service names
                    string appsMode = "";
                    if (i + 1 < args.Length)
                    {
                        appsMode = args[i + 1];
                        i++;
                    }
                    // Both branches take the same optional word, which is passed with the regex
                    // flag to the matching Pc method.
                    if (command == "services") { new Pc().DisplayServices(appsMode, useRegex); } else { new Pc().DisplayApps(appsMode, useRegex); }
                    break;
                case "ports":
                    string portsMode = "";
                    if (i + 1 < args.Length)
                    {
                        portsMode = args[i + 1];
                        i++;
                    }
                    new Ports().Display(portsMode);
                    break;
                case "ip":
                    new Network().DisplayLocalIPAddress();
                    break;
                case "net":
                    if (i + 1 >= args.Length) break;
                    Network.GetOpenPorts(args[i + 1]);
                    i++;
                    break;
                case "pc":
                    // Without a following word, pc uses the mode "all"; with one, that word is
                    // consumed as the mode.
                    string pcMode = "all";
                    if (i + 1 < args.Length)
                    {
                        pcMode = args[i + 1];
                        i++;
                    }
                    new Pc().Display(pcMode);
                    break;
                case "files":
                    break;
                default:
                    Console.WriteLine("Unknown command: " + args[i] + ". Run 'show help' for a list of commands.");
                    break;
            }
        }
    }

    // tells a locate qualifier apart from a file name or a text pattern
    internal static bool LooksLikeQualifier(string word)
        => word.Contains('\\') || word.Contains('/') || word.Contains(':') || word == "." || word == "..";
}
