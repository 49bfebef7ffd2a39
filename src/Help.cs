/*
 * Holds the built-in manual for every command as a static table of records and prints it to the
 * console with Spectre.Console markup. Display is the only entry point: an empty topic prints the
 * overview, a known topic prints that command's manual, and an unknown topic prints an error
 * followed by the overview. The overview and the manual both read the same Commands array, so
 * editing an entry there changes the command list, its one-line example and its full manual
 * together. All text from the table or from the user is passed through Markup.Escape before it
 * reaches markup, so square brackets in strings such as "[count]" print literally.
 */
using System.Reflection;

namespace show;

/// <summary>
/// Instances keep no state of their own; every method reads the shared static Commands array, so
/// any number of Help objects print exactly the same text.
/// </summary>
public class Help
{
    /// <summary>
    /// Ordered list of every command's help text; rows appear in the overview table in this order.
    /// Each Name must be lower case, because Display lowercases the topic before comparing. Options
    /// and Examples are arrays of two-string pairs (left column, right column). Every command needs
    /// at least one example, because the overview reads Examples[0][0]. Commands with no arguments,
    /// such as drives and ip, pass an empty Options array, and the manual then skips its ARGUMENTS
    /// heading.
    /// </summary>
    private static readonly Command[] Commands =
    [
        new Command(
            "file",
            "Show details of one file",
            "Shows a table with the name, size, created / last access / last write dates, attributes and extension of a file.",
            ["show file <path>"],
            [
                ["<path>", "The file to look at. A relative path starts from the folder you run show in."]
            ],
            [
                ["show file notes.txt", "details of notes.txt"],
                ["show file \"C:\\My Files\\report.docx\"", "put quotes around paths with spaces"]
            ]),

        new Command(
            "dir",
            "Show a folder, its subfolders and their sizes",
            "Shows the folder's size, file count and dates, then a table of its subfolders. A coloured bar below shows how much of the folder each subfolder takes up. Files sitting directly in the folder are shown as 'This Folder [name]'. Sizes include everything inside a subfolder; the Files column counts only the files directly in it.",
            ["show dir <path>"],
            [
                ["<path>", "The folder to look at. Use . for the current folder."]
            ],
            [
                ["show dir .", "the folder you are in"],
                ["show dir C:\\Users", "a folder by full path"]
            ]),

        new Command(
            "csv",
            "Show a CSV file as a table",
            "Prints a CSV file as a table with a row number column. If the first row looks like a header (all text, no empty cells, no numbers or dates, no repeats) its values become the column names; otherwise the columns are called Col 1, Col 2 ... and the first row is treated as data. A line under the table says which was detected.",
            ["show csv <file>", "show csv <file> head [count]", "show csv <file> tail [count]"],
            [
                ["<file>", "The CSV file to show."],
                ["head", "Only the first rows."],
                ["tail", "Only the last rows. Row numbers still match the file."],
                ["[count]", "How many rows for head / tail. Default 10."]
            ],
            [
                ["show csv people.csv", "every row"],
                ["show csv people.csv head", "the first 10 rows"],
                ["show csv people.csv tail 5", "the last 5 rows"]
            ]),

        new Command(
            "code",
            "Show a code file with syntax highlighting",
            "Prints a source file with colours and line numbers, using the VS Code Dark+ theme. The language is chosen from the file extension (.cs, .py, .js ...). A file type with no grammar is not shown.",
            ["show code <file>", "show code <file> head [count]", "show code <file> tail [count]"],
            [
                ["<file>", "The code file to show."],
                ["head", "Only the first lines."],
                ["tail", "Only the last lines. With -n the line numbers still match the file."],
                ["[count]", "How many lines for head / tail. Default 20."],
                ["-n, --lines", "Show line numbers. They are off by default."]
            ],
            [
                ["show code Program.cs", "the whole file"],
                ["show code Program.cs head 30", "the first 30 lines"],
                ["show code Program.cs tail", "the last 20 lines"],
                ["show code Program.cs -n", "with line numbers"]
            ]),

        new Command(
            "json",
            "Make JSON easy to read",
            "Checks that JSON is valid and, if it is not neatly formatted, rewrites it with line breaks and indents. The result is shown with syntax highlighting and line numbers. The input can be a file, JSON text typed in quotes, or text piped in. Comments and trailing commas are accepted and the comments are dropped when it is reformatted. If the JSON is not valid, the problem is reported with its line and column and the original text is shown so it can be fixed.",
            ["show json <file>", "show json \"<json text>\"", "<command> | show json", "show json <file> head [count]",
             "show json <file> tail [count]"],
            [
                ["<file>", "A JSON file. Anything that is not an existing file is treated as JSON text."],
                ["head", "Only the first lines of the result."],
                ["tail", "Only the last lines of the result."],
                ["[count]", "How many lines for head / tail. Default 20."],
                ["-n, --lines", "Show line numbers. They are off by default."]
            ],
            [
                ["show json data.json", "read and format a file"],
                ["show json '{\"a\":1,\"b\":[2,3]}'", "format text typed on the command line"],
                ["type data.json | show json", "format piped text"]
            ]),

        new Command(
            "xml",
            "Make XML easy to read",
            "Checks that XML is valid and, if it is not neatly formatted, rewrites it with line breaks and indents (2 spaces). The result is shown with syntax highlighting and line numbers. The input can be a file, XML text typed in quotes, or text piped in. If the XML is not valid, the problem is reported with its line and column and the original text is shown. Spaces between tags are not kept, so mixed text-and-tag content can change slightly.",
            ["show xml <file>", "show xml \"<xml text>\"", "<command> | show xml", "show xml <file> head [count]",
             "show xml <file> tail [count]"],
            [
                ["<file>", "An XML file. Anything that is not an existing file is treated as XML text."],
                ["head", "Only the first lines of the result."],
                ["tail", "Only the last lines of the result."],
                ["[count]", "How many lines for head / tail. Default 20."],
                ["-n, --lines", "Show line numbers. They are off by default."]
            ],
            [
                ["show xml settings.xml", "read and format a file"],
                ["show xml settings.xml head 30", "the first 30 lines"],
                [
                    "type settings.xml | show xml",
                    "format piped text"
                ]
            ]),

        new Command(
            "xaml",
            "Make XAML easy to read",
            "The same as xml, but laid out the way XAML is usually written: 4 space indents and every attribute of an element on its own line. An element with only one attribute stays on one line.",
            ["show xaml <file>", "show xaml \"<xaml text>\"", "<command> | show xaml", "show xaml <file> head [count]",
             "show xaml <file> tail [count]"],
            [
                ["<file>", "A XAML file. Anything that is not an existing file is treated as XAML text."],
                ["head", "Only the first lines of the result."],
                ["tail", "Only the last lines of the result."],
                ["[count]", "How many lines for head / tail. Default 20."],
                ["-n, --lines", "Show line numbers. They are off by default."]
            ],
            [
                ["show xaml MainWindow.xaml", "read and format a file"],
                ["show xaml MainWindow.xaml tail 15", "the last 15 lines"]
            ]),

        new Command(
            "locate",
            "Find files, text inside files, or folders",
            "Searches a folder and every folder inside it. Three kinds of search: file finds files by name, text finds files that contain some text and shows the matching lines (with the match highlighted), directory lists the folders. Without a start path the search starts in the current folder. A word counts as a path if it has a \\ / or : in it, or is . or .. (so write .\\src, not src); any other word is a name. Folders you are not allowed to open are skipped, and upper / lower case is ignored. Names and text can use * (any text) and ? (one character). A name with no wildcard matches anywhere in the name, and text is found anywhere in a line. Add -r to use a regular expression instead. Text search skips programs (binary files), files over 20 MB, and .git and node_modules folders.",
            ["show locate file <filename> [ext] [path] [filter]", "show locate text <text> [path] [ext]",
             "show locate directory [path] [pattern]"],
            [
                ["<filename>", "File search: the name to look for. Use * for any name."],
                ["<text>", "Text search: the text to look for."],
                ["[path]", "The folder to start in. Without it the search starts in the current folder."],
                ["[ext]", "Only files with this extension, with or without the dot (cs or .cs)."],
                ["[filter]", "File search: only keep files whose full path contains this text."],
                ["[pattern]", "Directory search: only folders whose name matches."],
                ["-r, --regex", "Treat the name, text or pattern as a regular expression."]
            ],
            [
                ["show locate file report txt", "files with report in the name, .txt only"],
                ["show locate file \"inv*_2024\" pdf D:\\docs", "wildcards, in a chosen folder"],
                ["show locate file \"^report_\\d+\" -r", "regular expression: report_ followed by digits"],
                ["show locate text TODO D:\\code cs", "lines containing TODO in .cs files"],
                ["show locate text \"TODO*fix\" D:\\code", "TODO followed later by fix on the same line"],
                ["show locate text \"v\\d+\\.\\d+\" -r", "lines with a version number like v1.2"],
                ["show locate directory D:\\code", "every folder below D:\\code"],
                ["show locate directory D:\\code \"test*\"", "folders whose name starts with test"]
            ]),

        new Command(
            "drives",
            "Show every drive and how full it is",
            "Shows a table with each ready drive's type, file system, total size, used space, free space and available space, followed by a bar comparing the drives. Drives that are not ready are listed as such.",
            ["show drives"],
            [],
            [
                ["show drives", "all drives"]
            ]),

        new Command(
            "pc",
            "Show PC specs and hardware",
            "Shows tables of hardware and system information. Windows gives the most detail. On Linux it is read from /proc, /sys and programs such as lsblk and lspci, and macOS shows less. Anything that can't be found shows - or a short note, for example the motherboard in a virtual machine.",
            ["show pc", "show pc <section>"],
            [
                ["all", "Every section. This is the default."],
                ["os", "Operating system, version, build, computer name."],
                ["cpu", "Processor name, cores, threads, maximum speed."],
                ["gpu", "Graphics cards, driver version, resolution."],
                ["ram", "Total memory and each installed memory stick."],
                ["board", "Motherboard maker, model and BIOS version."],
                ["disk", "Physical disks: model, size, interface, type."]
            ],
            [
                ["show pc", "everything"],
                ["show pc gpu", "only the graphics cards"],
                ["show pc cpu", "only the processor"]
            ]),

        new Command(
            "services",
            "Show running Windows services and what they use",
            "Lists the services that are running with the memory and CPU used by the process each one runs in, sorted with the largest RAM use first. RAM is the process's private memory (what Task Manager shows as Memory), RAM % is its share of the PC's memory. CPU % is its share of the whole CPU measured over one second, Cores is the same use counted in cores (1.00 = one whole core) and CPU time is the total CPU it has used since it started. Several services can share one process (svchost); those are marked with * and show the numbers for the whole process. Some protected processes can't be measured and show -. Works on Windows, Linux (systemd services) and macOS (launchd). On Linux and macOS the RAM is the resident memory of the process and the start type comes from systemd.",
            ["show services", "show services <filter>"],
            [
                ["<filter>", "Optional. Matches the service name, its short name or the program it runs in. Use * and ? as wildcards. Without a wildcard it matches anywhere in the name."],
                ["-r, --regex", "Treat the filter as a regular expression."]
            ],
            [
                ["show services", "every running service"],
                ["show services sql", "services with sql in the name"],
                ["show services svchost", "services that run inside svchost"],
                ["show services \"^Windows (Update|Time)\" -r", "regular expression"]
            ]),

        new Command(
            "apps",
            "Show open apps and what they use",
            "Lists the programs that have a window open with the memory and CPU they use, largest RAM first. A program with many processes (a browser, for example) is added together into one row, and Procs says how many. Columns: the main window's title, RAM, RAM %, CPU %, CPU time, Cores and how long the program has been running. The CPU numbers are measured over one second and are explained under the table. Windows can tell which programs have a window. Linux and macOS can't, so there an app is any program you are running (the largest 30 are shown) and the Window column is empty.",
            ["show apps", "show apps <filter>"],
            [
                ["<filter>", "Optional. Matches the program name or its window title. Use * and ? as wildcards. Without a wildcard it matches anywhere in the name."],
                ["-r, --regex", "Treat the filter as a regular expression."]
            ],
            [
                ["show apps", "every open app"],
                ["show apps chrome", "just the browser"],
                ["show apps \"^(code|devenv)$\" -r", "Visual Studio Code or Visual Studio"]
            ]),

        new Command(
            "ip",
            "Show network information",
            "Shows this PC's IPv4 address, pings four public DNS servers (8.8.8.8, 8.8.4.4, 1.1.1.1, 1.0.0.1) with their response time, and lists the network interfaces that are up with their MAC address, IP address and speed.",
            ["show ip"],
            [],
            [
                ["show ip", "address, DNS check and network interfaces"]
            ]),

        new Command(
            "ports",
            "Show open (listening) ports and who uses them",
            "Shows every port something is listening on, with the program and Windows service using it, its PID and the address it is bound to. The address is yellow when the port is reachable from any network, green when only this PC can reach it. On Linux and macOS the program is only known for your own ports unless you run show with sudo. Ports that are used by the same program in a row of 5 or more are shown as one range.",
            ["show ports", "show ports <port>", "show ports <name>"],
            [
                ["<port>", "A port number. Says whether it is open, or that it is closed."],
                ["<name>", "Part of a program or service name. Shows only its ports."]
            ],
            [
                ["show ports", "every open port"],
                ["show ports 443", "is port 443 open, and who is using it"],
                ["show ports chrome", "ports used by Chrome"]
            ]),

        new Command(
            "containers",
            "Show Docker containers",
            "Shows every Docker container, running or stopped, with its image, state, status, published ports, number of mounts and short ID. Docker (Docker Desktop on Windows and macOS) must be running. Set the DOCKER_HOST environment variable if it is somewhere else. The filter is matched against the name, the image and the ID. * means any text and ? means one character. A filter without a wildcard matches anywhere in the name, so postgres works like *postgres*. Matching ignores upper / lower case.",
            ["show containers", "show containers <filter>"],
            [
                ["<filter>", "Optional. Use * and ? as wildcards. Put it in quotes in Git Bash."]
            ],
            [
                ["show containers", "all containers"],
                ["show containers *postgres*", "containers named or built from postgres"],
                ["show containers lite*", "names starting with lite"]
            ]),

        new Command(
            "help",
            "Show this help",
            "Lists the commands, or shows the full manual for one command.",
            ["show help", "show help <command>", "show <command> --help"],
            [
                ["<command>", "The command to explain."]
            ],
            [
                ["show help", "the list of commands"],
                ["show help csv", "the manual for csv"],
                ["show ports --help", "the manual for ports"]
            ])
    ];

    /// <summary>
    /// Chooses between the overview and a single manual based on topic. The default empty string
    /// gives the overview, so both "show help" and "show help &lt;command&gt;" go through this one
    /// method.
    /// </summary>
    public void Display(string topic = "")
    {
        // Only the exact empty string selects the overview. A topic made of spaces goes on to the
        // lookup, matches no name and ends up on the error path.
        if (topic == "")
        {
            ShowOverview();
            return;
        }

        // Only the topic side is lowercased, and it must then equal Name exactly. So "CSV" finds
        // csv, but a partial name like "cs" finds nothing. The first match wins, so a duplicate
        // name would hide any later entry with that name.
        Command? c = System.Linq.Enumerable.FirstOrDefault(Commands, c => c.Name == topic.ToLower());
        if (c == null)
        {
            // The topic is escaped because it comes straight from the command line. An argument
            // containing [ or ] would otherwise be read as a Spectre style tag and could make
            // MarkupLine throw.
            Spectre.Console.AnsiConsole.MarkupLine("[red]There is no command called '" +
                                                    Spectre.Console.Markup.Escape(topic) + "'.[/]");
            Spectre.Console.AnsiConsole.WriteLine();
            // After the error the full overview follows, so the user sees the list of valid
            // command names right away.
            ShowOverview();
            return;
        }

        ShowManual(c);
    }

    private void ShowOverview()
    {
        // The version and description come from the running assembly's metadata, not from the
        // command table.
        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Version can be null, and the heading then reads "version Unknown". Otherwise it is the
        // four-part version string, for example 1.2.0.0.
        string version = assembly.GetName().Version?.ToString() ?? "Unknown";
        // A missing AssemblyDescriptionAttribute, or one with a null Description, gives an empty
        // string, and the check below uses that to skip the description line.
        string description = assembly.GetCustomAttribute<System.Reflection.AssemblyDescriptionAttribute>()
            ?.Description ?? "";

        // A left-justified grey rule serves as the heading. The version is escaped before it goes
        // into the markup string.
        Spectre.Console.AnsiConsole.Write(
            new Spectre.Console.Rule($"[yellow]show[/] [grey]version {Spectre.Console.Markup.Escape(version)}[/]")
                .LeftJustified().RuleStyle("grey"));

        // With no description, the USAGE block follows the rule directly, with only the blank line
        // from the leading \n between them.
        if (description != "")
        {
            Spectre.Console.AnsiConsole.MarkupLine(Spectre.Console.Markup.Escape(description));
        }

        Spectre.Console.AnsiConsole.MarkupLine("\n[yellow]USAGE[/]");
        // Doubled brackets are Spectre's escape for literal brackets, so this prints "[options]"
        // in grey.
        Spectre.Console.AnsiConsole.MarkupLine("  show [cyan]<command>[/] [grey][[options]][/]");
        Spectre.Console.AnsiConsole.WriteLine();

        // Three-column summary table: command name, Summary text, and the first example of each
        // command.
        Spectre.Console.Table commands = new Spectre.Console.Table()
            .Border(Spectre.Console.TableBorder.Rounded)
            .BorderColor(Spectre.Console.Color.Grey);
        commands.AddColumn("[yellow]Command[/]");
        commands.AddColumn("[yellow]What it does[/]");
        commands.AddColumn("[yellow]Example[/]");

        // One row per entry, in array order. The table therefore grows by itself when a Command is
        // added to the array.
        foreach (Command c in Commands)
        {
            // Name goes into the markup without escaping, so command names must not contain square
            // brackets. Summary and the example are escaped. Examples[0][0] is the command text of
            // the first example pair, for example "show csv people.csv" for csv.
            commands.AddRow(
                $"[cyan]{c.Name}[/]",
                Spectre.Console.Markup.Escape(c.Summary),
                $"[grey]{Spectre.Console.Markup.Escape(c.Examples[0][0])}[/]");
        }

        // The table is written only after all rows are added, so it is sized once for the widest
        // cell in each column.
        Spectre.Console.AnsiConsole.Write(commands);

        // These two hint lines are fixed markup and are printed below the table every time the
        // overview is shown, including after an unknown-topic error.
        Spectre.Console.AnsiConsole.MarkupLine("Run [cyan]show help <command>[/] for the full manual of a command.");
        Spectre.Console.AnsiConsole.MarkupLine("[grey]You can chain commands, e.g. [/][cyan]show drives ip[/]");
    }

    /// <summary>
    /// Prints one command's manual in a fixed order: heading rule, description, USAGE lines, an
    /// optional ARGUMENTS grid and the EXAMPLES grid.
    /// </summary>
    private void ShowManual(Command c)
    {
        Spectre.Console.AnsiConsole.Write(
            new Spectre.Console.Rule($"[yellow]show {c.Name}[/]")
                .LeftJustified().RuleStyle("grey"));

        // The long Description is escaped, so literal text such as bracketed words or backslashes
        // in paths is printed as written and never read as markup.
        Spectre.Console.AnsiConsole.MarkupLine(Spectre.Console.Markup.Escape(c.Description));

        Spectre.Console.AnsiConsole.MarkupLine("\n[yellow]USAGE[/]");
        // Every usage form gets its own line, so commands like csv show their plain, head and tail
        // forms one under another.
        foreach (string usage in c.Usage)
        {
            Spectre.Console.AnsiConsole.MarkupLine("  [cyan]" + Spectre.Console.Markup.Escape(usage) + "[/]");
        }

        // Skipped when Options is empty, so drives and ip show no ARGUMENTS heading at all.
        if (c.Options.Length > 0)
        {
            Spectre.Console.AnsiConsole.MarkupLine("\n[yellow]ARGUMENTS[/]");
            // The Padder adds two columns of left padding, so the grid lines up with the two-space
            // indent of the usage lines.
            Spectre.Console.AnsiConsole.Write(
                new Spectre.Console.Padder(TwoColumns(c.Options, "cyan", "white"), new Spectre.Console.Padding(2, 0, 0, 0)));
        }

        // Examples are printed without any check, because every entry in the table has at least
        // one.
        Spectre.Console.AnsiConsole.MarkupLine("\n[yellow]EXAMPLES[/]");
        Spectre.Console.AnsiConsole.Write(
            new Spectre.Console.Padder(TwoColumns(c.Examples, "green", "grey"), new Spectre.Console.Padding(2, 0, 0, 0)));
    }

    /// <summary>
    /// Builds a borderless two-column grid from string pairs, colouring the left cell with
    /// leftColour and the right cell with rightColour. Only row[0] and row[1] are read, so each row
    /// needs at least two items and any extra items are ignored. The colour names go into the
    /// markup unescaped, so they must be valid Spectre colour names such as cyan or grey.
    /// </summary>
    private static Spectre.Console.Grid TwoColumns(string[][] rows, string leftColour, string rightColour)
    {
        Spectre.Console.Grid grid = new Spectre.Console.Grid();
        // The left column never wraps and has three spaces after it, so an entry like "-n,
        // --lines" stays on one line and all explanations start in one column. The second column
        // takes the remaining width and wraps.
        grid.AddColumn(new Spectre.Console.GridColumn().NoWrap().PadRight(3));
        grid.AddColumn();

        foreach (string[] row in rows)
        {
            // Escaping turns "[count]" into literal text. Without it, Spectre would try to read
            // count as a style name and fail.
            grid.AddRow(
                new Spectre.Console.Markup($"[{leftColour}]" + Spectre.Console.Markup.Escape(row[0]) + "[/]"),
                new Spectre.Console.Markup($"[{rightColour}]" + Spectre.Console.Markup.Escape(row[1]) + "[/]"));
        }

        return grid;
    }

    /// <summary>
    /// Immutable description of one command. Summary feeds the overview table and Description the
    /// manual. Usage is printed one line per form. Options and Examples hold [left, right] pairs
    /// that are rendered by TwoColumns.
    /// </summary>
    private record Command(string Name, string Summary, string Description, string[] Usage, string[][] Options,
        string[][] Examples);
}
