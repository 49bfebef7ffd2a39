/*
 * Builds the Spectre.Console renderables that the rest of the program writes to the terminal:
 * key/value tables for a single file, one-row and multi-row tables for folders, tables for drives
 * and network adapters, a grid of DNS ping results, and 80-column breakdown charts for folder and
 * drive sizes. Every method is static and keeps no state, so the methods can be called in any
 * order. Callers gather the data first (file system objects, byte sizes, colour lists, ping
 * tuples) and pass it in. Most methods return the renderable for the caller to write.
 * DisplayShowInfo and FormatCSV write to the console themselves.
 */
using System.Drawing;
using CsvHelper;
using System.Net.NetworkInformation;
using System.Reflection;
using Spectre.Console;
using TextMateSharp.Grammars;

namespace show
{

    /// <summary>
    /// The Formatter class is responsible for formatting the information about files, directories, drives, etc.
    /// </summary>
    /// <remarks>
    /// all formatters use Spectre.Console library to format the output in a nice and colorful way, 
    /// as they return a renderable (Table, Grid or BreakdownChart) to the caller, and then the caller can write it to the console using Spectre.Console's write methods.
    /// The formatter only uses .net terminal to write the output based upon the class or a function call.
    /// This approach allows for better separation of concerns, as the formatter is responsible for formatting the data, while the caller is responsible for displaying it.
    /// </remarks>
    public static class Formatter
    {
        /// <summary>
        /// Generates a random color index for creating a Grey shade color.
        /// </summary>
        /// <returns>The numbering value based on which a spectre-console Color.Grey is colored</returns>
        public static int ColourRandomizer()
        {
            // A new Random is made on each call, and the upper bound is exclusive, so the result
            // is always between 1 and 289.
            var rnd = new Random();
            return rnd.Next(1, 290);
        }
        
        public static Table FormatFileInfo(FileInfo? fileInfo)
        {                      
            var table = new Table().Border(TableBorder.Rounded)
            .BorderColor(Spectre.Console.Color.Grey);            

            // On null a message is written straight to the console and the returned table has no
            // columns or rows, so rendering it shows nothing useful.
            if (fileInfo == null)
            {
                System.Console.WriteLine("File information is not available.");
                return table; // Return empty table
            }
            
            // Add columns with styled headers
            table.AddColumn("[yellow]Property[/]");
            table.AddColumn("[cyan]Value[/]");
            // Names are passed through Markup.Escape so square brackets in a file name are not
            // parsed as Spectre markup tags.
            table.AddRow("[yellow]Name[/]", $"[cyan]{Markup.Escape(fileInfo.Name)}[/]");
            table.AddRow("[yellow]Size[/]", $"[cyan]{fileInfo.Length} bytes[/]");
            table.AddRow("[yellow]Created[/]", $"[cyan]{fileInfo.CreationTime}[/]");
            table.AddRow("[yellow]Last Access[/]", $"[cyan]{fileInfo.LastAccessTime}[/]");
            table.AddRow("[yellow]Last Write[/]", $"[cyan]{fileInfo.LastWriteTime}[/]");
            table.AddRow("[yellow]Attributes[/]", $"[cyan]{fileInfo.Attributes}[/]");
            // UnixFileMode is not supported on Windows, so this row is added only on other
            // platforms.
            if (!OperatingSystem.IsWindows())
            {
                table.AddRow("[yellow]File Mode[/]", $"[cyan]{fileInfo.UnixFileMode}[/]");
            }
            {
                // This block runs unconditionally, so the Extension row is always the last row on
                // every platform.
                table.AddRow("[yellow]Extension[/]", $"[cyan]{Markup.Escape(fileInfo.Extension)}[/]");
            }
            return table;
        }

        /// <summary>
        /// dirSize is printed as given with an MB suffix, so the caller must already have converted
        /// it to megabytes.
        /// </summary>
        public static Spectre.Console.Table FormatDirectoryInfo(DirectoryInfo dirInfo, long dirSize)
        {
            var table = new Table().Border(TableBorder.Rounded)
            .BorderColor(Spectre.Console.Color.Grey);
            if (dirInfo == null)
            {
                Console.WriteLine("Directory information is not available or path is not a directory.");
                return table; // Return empty table
            }
            
            // Add columns with styled headers
            table.AddColumn("[yellow]Directory Name[/]");
            table.AddColumn("[cyan]Size[/]");
            table.AddColumn("[yellow]Files[/]");
            table.AddColumn("[cyan]Created[/]");
            table.AddColumn("[yellow]Last Access[/]");
            table.AddColumn("[cyan]Last Write[/]");
            // Add dir data as single row
            table.AddRow(
                $"[yellow]{Markup.Escape(dirInfo.Name)}[/]", 
                $"[cyan]{dirSize} MB[/]", 
                $"[yellow]{dirInfo.GetFiles().Length}[/]", 
                $"[cyan]{dirInfo.CreationTime}[/]", 
                $"[yellow]{dirInfo.LastAccessTime}[/]", 
                $"[cyan]{dirInfo.LastWriteTime}[/]"
                ); // Return the table with the directory information
            return table;
        }

        /// <summary>
        /// dirInfo and sizes are parallel arrays: sizes[i] is the byte size of dirInfo[i]. The
        /// header line reads the parent name from the first entry, so at least one sub-directory is
        /// expected.
        /// </summary>
        public static Spectre.Console.Table FormatSubDirectories(DirectoryInfo[] dirInfo, long[] sizes)
        {
            var table = new Table().Border(TableBorder.Rounded)
            .BorderColor(Spectre.Console.Color.Grey);
            if (dirInfo == null)
            {
                Console.WriteLine("Directory information is not available or path is not a directory.");
                return table; // Return empty table
            }
            
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine($"Folder {dirInfo[0].Parent.Name} contains {dirInfo.Length} sub-directories.");
            Console.ResetColor();
                                                
            // Add columns with styled headers
            table.AddColumn("[orange1]Sub-Directory[/]");
            table.AddColumn("[PaleGreen1]Size[/]");
            table.AddColumn("[orange1]Files[/]");
            table.AddColumn("[PaleGreen1]Created[/]");
            table.AddColumn("[orange1]Last Access[/]");
            table.AddColumn("[PaleGreen1]Last Write[/]");
                        
            for (int i = 0; i < dirInfo.Length; i++)
            {                
                // Integer division truncates, for example 5,242,880 bytes gives 5 MB, and 1.9 MB
                // worth of bytes shows as 1 MB.
                long dirSize = sizes[i] / 1024 / 1024; // Convert bytes to MB
                table.AddRow(
                    $"[orange1]{Markup.Escape(dirInfo[i].Name)}[/]", 
                    $"[PaleGreen1]{dirSize} MB[/]", 
                    $"[orange1]{dirInfo[i].GetFiles().Length}[/]", 
                    $"[PaleGreen1]{dirInfo[i].CreationTime}[/]", 
                    $"[orange1]{dirInfo[i].LastAccessTime}[/]", 
                    $"[PaleGreen1]{dirInfo[i].LastWriteTime}[/]");
            }
            return table; // Return the table with the sub-directories information
        }

        public static BreakdownChart VisualizeDirectorySize(DirectoryInfo[] dirInfo, long[] sizes, long rootSize)
        {
            // The formatter switches to MB at 1,048,576 bytes (1024 × 1024). For example, 524,288
            // bytes shows as "512 KB" and 3,145,728 bytes shows as "3 MB".
            var chart = new BreakdownChart()
            .Width(80).UseValueFormatter(bytes => bytes >= 1048576
            ? $"{bytes / 1024.0 / 1024.0:0.#} MB"
            : $"{bytes / 1024.0:0.#} KB");
            // One palette colour is taken per sub-directory and indexed by i, so the palette must
            // have at least dirInfo.Length entries.
            var palette = ColorPalette.Pick(dirInfo.Length);
            long segmentsSum = 0;
            for (int i = 0; i < dirInfo.Length; i++)
            {
                chart.AddItem(  dirInfo[i].Name, sizes[i], palette[i]);       
                segmentsSum += sizes[i];
            }
            // Whatever the sub-directories do not account for is treated as files held directly in
            // the root. For example, rootSize 10 MB minus 8 MB of sub-directories adds a grey 2 MB
            // segment. A zero or negative remainder adds no segment.
            long remainder = rootSize - segmentsSum;
            if (remainder > 0)
            {
                chart.AddItem("This Folder ["+ dirInfo[0].Parent.Name+ "]", remainder, Spectre.Console.Color.Grey);
            }            
            return chart; // Return the chart for the sub-directories size breakdown
        }

        /// <summary>
        /// The value is divided by 1024 until it is under 1024 or the unit reaches TB, then it is
        /// shown with at most one decimal. For example, 1536 gives "1.5 KB", 1023 gives "1023 B",
        /// and 5 PB stays in TB as "5120 TB".
        /// </summary>
        public static string FormatSize(long bytes)
        {
            string[] sizes = ["B", "KB", "MB", "GB", "TB"];
            double size = bytes;
            int order = 0;
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:0.#} {sizes[order]}";
        }

        /// <summary>
        /// colors is matched to drives by index, so it needs at least as many entries as there are
        /// drives. Each drive's whole row is tinted with its colour.
        /// </summary>
        public static Spectre.Console.Table FormatDriveInfo(DriveInfo[]? drives, List<Spectre.Console.Color> colors)
        {
            var table = new Table().Border(TableBorder.Rounded)
                .BorderColor(Spectre.Console.Color.Grey);
            
            // Header row (no row color)
            table.AddColumn("Drive");
            table.AddColumn("Type");
            table.AddColumn("Format");
            table.AddColumn("Total");
            table.AddColumn("Used");
            table.AddColumn("Free");
            table.AddColumn("Available");

            for (int i = 0; i < drives.Length; i++)
            {
                var d = drives[i];
                var color = colors[i];
                // The Spectre colour is turned into an rgb(r,g,b) markup tag so any colour, not
                // only named ones, can be used inline.
                string colorTag = $"rgb({color.R},{color.G},{color.B})";
                long usedSize = d.TotalSize - d.TotalFreeSpace;
                // The zero check avoids dividing by zero for drives that report no capacity. The
                // percent is rounded to whole numbers in the Used cell.
                double usedPercent = d.TotalSize == 0 ? 0 : (usedSize * 100.0 / d.TotalSize);
                table.AddRow(
                    $"[{colorTag}]{Markup.Escape(d.Name.TrimEnd('\\', ':'))}[/]",
                    $"[{colorTag}]{d.DriveType}[/]",
                    $"[{colorTag}]{Markup.Escape(d.DriveFormat)}[/]",
                    $"[{colorTag}]{FormatSize(d.TotalSize)}[/]",
                    $"[{colorTag}]{FormatSize(usedSize)} ({usedPercent:0}%)[/]",
                    $"[{colorTag}]{FormatSize(d.TotalFreeSpace)}[/]",
                    $"[{colorTag}]{FormatSize(d.AvailableFreeSpace)}[/]"
                );
            }

            return table;
        }

        public static BreakdownChart VisualizeDriveSize(DriveInfo[] drives, List<Spectre.Console.Color> colors)
        {
            // Chart values are doubles, so they are cast back to long to reuse FormatSize for the
            // segment labels.
            var chart = new BreakdownChart().Width(80)
            .UseValueFormatter(bytes => FormatSize((long)bytes));
                                   
            for (int i = 0; i < drives.Length; i++)
            {                
                // Segments are sized by total capacity, so the chart compares drive sizes with
                // each other, not used against free space.
                chart.AddItem(drives[i].Name, drives[i].TotalSize, colors[i]);                
            }            
            return chart; // Return the chart for the drive size breakdown
        }

        /// <summary>
        /// Formats the IP address information and returns a Table object.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static Table FormatIPAddress(string ipAddress)
        {
            //Getting the local IP address from the Network class
            var network = new Network();
            var table = new Table().Border(TableBorder.Rounded)
            .BorderColor(Spectre.Console.Color.Grey);

            // ipAddress only decides whether the table is filled. The address shown comes from the
            // Network instance's GetLocalIPAddress, not from this argument.
            if (string.IsNullOrEmpty(ipAddress))
            {
                Console.WriteLine("IP address is not available.");
                return table; // Return empty table
            }            
            // Highlight each line of the output differently for better readability                        
            table.AddColumn("[yellow]Local IP Address[/]");
            // The address is placed in a column header rather than a row, so the table is a single
            // header line with two cells.
            table.AddColumn("[cyan]" + Markup.Escape(network.GetLocalIPAddress()) + "[/]");            
            return table;
        }

        public static Grid FormatLocalPingResults(List<(string DNS, bool IsConnected, long Latency)> pingResults)
        {
            var grid = new Grid();
            grid.AddColumn();
            grid.AddColumn();
            grid.AddColumn();
            grid.AddRow("[yellow]DNS Server[/]", "[yellow]Status[/]", "[yellow]Latency[/]");
            // Latency is shown only for connected entries. A failed entry shows a red dash
            // whatever latency value it carries.
            foreach (var (dns, isConnected, latency) in pingResults)
            {
                grid.AddRow(
                    $"[cyan]{dns}[/]",
                    isConnected ? "[green]OK[/]" : "[red]Failed[/]",
                    isConnected ? $"[green]{latency} ms[/]" : "[red]-[/]"
                );
            }
            return grid;
        }

        public static Spectre.Console.Table FormatEthernetInterfaces(List<NetworkInterface> interfaces)
        {
            var table = new Table().Border(TableBorder.Rounded)
            .BorderColor(Spectre.Console.Color.Grey);
            table.AddColumn("[yellow]Interface Name[/]");
            table.AddColumn("[blue]MAC Address[/]");
            table.AddColumn("[cyan]IP Address[/]");
            table.AddColumn("[yellow]Status[/]");
            table.AddColumn("[yellow]Speed[/]");
            foreach (var iface in interfaces)
            {
                // Each MAC byte becomes two uppercase hex digits joined by hyphens, for example
                // 00-1A-2B-3C-4D-5E. An adapter with no physical address gives an empty string,
                // which is later shown as "-".
                string macAddress = string.Join("-",
                    iface.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))
                );
                // Only IPv4 addresses are kept. IPv6 unicast addresses are filtered out, and
                // several IPv4 addresses are joined with commas.
                var ipv4Addresses = iface.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString());
                string ips = string.Join(", ", ipv4Addresses);
                table.AddRow(
                    $"[yellow]{Markup.Escape(iface.Name)}[/]",
                    $"[blue]{(macAddress == "" ? "-" : macAddress)}[/]",
                    $"[cyan]{(ips == "" ? "-" : ips)}[/]",
                    iface.OperationalStatus == OperationalStatus.Up ? "[green]Up[/]" : "[red]Down[/]",
                    $"[yellow]{(iface.Speed > 0 ? (iface.Speed / 1000000).ToString() + " Mbps" : "-")}[/]"
                );                
            }
            return table;
        }

        public static void DisplayShowInfo()
        {
            // DisplayShowInfo method that fetches the assembly info and writes it to the console
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Version can be null, in which case "Unknown" is printed. The company and description
            // attributes fall back the same way when absent.
            string version = assembly.GetName().Version?.ToString() ?? "Unknown";

            // The banner goes through AnsiConsole while the following lines use plain
            // Console.WriteLine, so they are written one after the other to the same terminal.
            AnsiConsole.Write(new FigletText("show"));
            Console.WriteLine($"Version: {version}");
            Console.WriteLine($"Author: {assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "Unknown"}");
            Console.WriteLine($"Description: {assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "No description available."}");
        }
        /// <summary>
        /// Writes the Table to the console
        /// </summary>
        /// <param name="table">The Spectre.Console Table</param>
        public static void FormatCSV(Table table)
        {
            // The table is written immediately through AnsiConsole, with no conversion to another
            // format.
            AnsiConsole.Write(table);
        }
    }
}
