/*
 * Gathers hardware, service and per-process usage details and prints them as Spectre.Console
 * tables. Each entry point picks a Windows path (WMI queries, native calls into ntdll and
 * advapi32, the registry) or a Linux/Mac path (files under /proc, /sys and /etc, plus programs run
 * through Tools.RunProgram). Display sends a section name to one Show method per section, and each
 * of those builds a table with NewTable and writes it at once. DisplayServices and DisplayApps
 * both start with Sample, which reads per-process CPU and RAM counters twice, a second apart, and
 * turns the difference into core use; the results are then joined with the service list or grouped
 * by process name. UsageCells and the format helpers turn each ProcInfo into the same five
 * coloured usage cells, with RAM measured against TotalRam and CPU against
 * Environment.ProcessorCount.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Spectre.Console;

namespace show;

// Hardware and installed hardware details: show pc cpu, show pc ram,
// show pc disk etc. On Windows most of it comes from Windows' WMI database.
public class Pc
{
    // Used to ask Windows for its list of running processes with their CPU times and memory,
    // because it is much quicker than getting the same thing through .NET
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int informationClass, nint buffer, int length, out int lengthNeeded);

    // Used for listing services. A service is a program Windows starts when the
    // computer turns on and keeps running in the background, whether or not anyone logs in.
    // They are asked of Windows' service control manager, through the Windows API
    // OpenSCManager and EnumServicesStatusEx. (Microsoft's documentation: https://learn.microsoft.com/en-us/windows-server/identity/ad-ds/manage/component-updates/service-control-manager
    // eg 'OpenSCManager' lets you do queries, and 'EnumServicesStatusEx' examines the service and its status.
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string?  machineName, string? databaseName, uint access);

    /// <summary>
    /// ReadServicesWindows calls this twice. The first call passes a zero-size buffer only to learn
    /// bytesNeeded, and the second fills a buffer of that size plus some spare room; resumeHandle
    /// is reset to 0 before each call.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumServicesStatusEx(nint manager, int infoLevel, uint serviceType, uint serviceState, nint buffer, uint bufferSize, out uint bytesNeeded, out uint servicesReturned, ref uint resumeHandle, string? groupName);

    /// <summary>
    /// Releases the handle from OpenSCManager; ReadServicesWindows calls it in its finally block,
    /// so the handle is closed even when enumeration throws.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);

    // The sections `show pc` can show, in the order it shows them.
    private static readonly string[] Sections = ["os", "cpu", "gpu", "ram", "board", "disk"];

    // How many bytes the machine has; it doesn't change while we're running, so fetched once.
    private static readonly long TotalRam = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    // Everything one Sample call learned about one process. Cores is the fraction of one core
    // the process used during the measurement.
    private record ProcInfo(
        int Pid,
        string Name,
        long Ram,
        bool CpuKnown,
        TimeSpan CpuTime,
        double Cores,
        int Threads,
        string Title,
        DateTime? Started)
    {
    }

    // Everything the reader saw about one process at one moment, flattened out to plain numbers:
    // Cpu is CPU time in ticks, At is acquire time in ticks,
    // Ram for Working Set size in bytes.
    // That means subtracting this record from another just
    // subtract one time data and get difference
    private record Counter(ulong Cpu, ulong At, ulong Ram);


    // Show the pc section(s), by name from Sections, or all of them.
    public void Display(string section)
    {
        // Lower-casing first makes the section name case-insensitive, so "CPU" and "cpu" both
        // reach ShowCpu.
        section = section.ToLower();
        // Declares a valid match string, "all" and the support sections, os cpu gpu etc.
        if (section != "all" && !Sections.Contains(section))
        {
            // An unknown name prints the valid choices and shows nothing else, rather than
            // throwing.
            Console.WriteLine($"Unknown pc section: {section}");
            Console.WriteLine($"Use: all, {string.Join(", ", Sections)}");
            return;
        }
        // Calls a special function for each of the other parts listed here, knows where to go
        if (section == "all" || section == "os") ShowOs();
        if (section == "all" || section == "cpu") ShowCpu();
        if (section == "all" || section == "gpu") ShowGpu();
        if (section == "all" || section == "ram") ShowRam();
        if (section == "all" || section == "board") ShowBoard();
        if (section == "all" || section == "disk") ShowDisks();
    }

    /// <summary>
    /// Each Show method hands over to its Unix twin on anything but Windows, so the windows-only
    /// WMI helpers are never reached on other systems.
    /// </summary>
    private void ShowOs()
    {
        if (!OperatingSystem.IsWindows()) { ShowOsUnix(); return; }
        var table = NewTable("Operating system", "Computer", "OS", "Version", "Build",
            "Architecture");
        // Every row the query returns becomes a table row, and the computer name comes from .NET
        // rather than from WMI.
        foreach (var os in Query("Win32_OperatingSystem"))
            table.AddRow(Markup.Escape(Environment.MachineName), Get(os, "Caption"), Get(os, "Version"),
                Get(os, "BuildNumber"), Get(os, "OSArchitecture"));
        AnsiConsole.Write(table);
    }

    private void ShowCpu()
    {
        if (!OperatingSystem.IsWindows()) { ShowCpuUnix(); return; }
        var table = NewTable("CPU", "Name", "Cores", "Threads", "Max speed (MHz)");
        // One row per Win32_Processor object, with cores and logical processors as WMI reports
        // them for that object.
        foreach (var cpu in Query("Win32_Processor"))
            table.AddRow(Get(cpu, "Name"), Get(cpu, "NumberOfCores"), Get(cpu, "NumberOfLogicalProcessors"),
                Get(cpu, "MaxClockSpeed"));
        AnsiConsole.Write(table);
    }

    private void ShowGpu()
    {
        if (!OperatingSystem.IsWindows()) { ShowGpuUnix(); return; }
        var table = NewTable("GPU", "Name", "Driver version", "Resolution");
        foreach (var gpu in Query("Win32_VideoController"))
            table.AddRow(Get(gpu, "Name"), Get(gpu, "DriverVersion"),
                $"{Get(gpu, "CurrentHorizontalResolution")} x {Get(gpu, "CurrentVerticalResolution")}");
        AnsiConsole.Write(table);
    }

    private void ShowRam()
    {
        if (!OperatingSystem.IsWindows()) { ShowRamUnix(); return; }
        // total stays 0 when the query returns nothing, and if several rows come back the last one
        // wins; it is used only in the title.
        long total = 0;
        foreach (var computer in Query("Win32_ComputerSystem"))
            total = Convert.ToInt64(computer["TotalPhysicalMemory"]);
        var table = NewTable($"RAM (total {Formatter.FormatSize(total)})", "Slot", "Manufacturer", "Size", "Speed (MHz)");
        // One row per Win32_PhysicalMemory object; Capacity goes through Size so it prints as a
        // formatted size rather than raw bytes.
        foreach (var memory in Query("Win32_PhysicalMemory"))
            table.AddRow(Get(memory, "DeviceLocator"), Get(memory, "Manufacturer"),
                Size(memory, "Capacity"), Get(memory, "Speed"));
        AnsiConsole.Write(table);
    }

    private void ShowBoard()
    {
        if (!OperatingSystem.IsWindows()) { ShowBoardUnix(); return; }
        var table = NewTable("Motherboard", "Manufacturer", "Model", "BIOS version");
        // The BIOS version is read once and repeated on every board row; "-" remains if Win32_BIOS
        // returns nothing, and the last row wins if it returns several.
        var bios = "-";
        foreach (var item in Query("Win32_BIOS")) bios = Get(item, "SMBIOSBIOSVersion");
        foreach (var board in Query("Win32_BaseBoard"))
            table.AddRow(Get(board, "Manufacturer"), Get(board, "Product"), bios);
        AnsiConsole.Write(table);
    }

    private void ShowDisks()
    {
        if (!OperatingSystem.IsWindows()) { ShowDisksUnix(); return; }
        var table = NewTable("Disks", "Model", "Size", "Interface", "Type");
        foreach (var disk in Query("Win32_DiskDrive"))
            table.AddRow(Get(disk, "Model"), Size(disk, "Size"), Get(disk, "InterfaceType"),
                Get(disk, "MediaType"));
        AnsiConsole.Write(table);
    }

    // ------------------------------------------------------------------
    // Hardware on Linux and Mac. Same information as the Windows versions
    // above, read from places Linux/Mac put it: /proc, /sys and /etc,
    // plus a few command line programs where the answer isn't in a file.
    // ------------------------------------------------------------------

    // Read a whole (small) text file, giving back "" if it can't be read.
    private static string ReadText(string path)
    {
        // Trim removes the trailing newline that /proc and /sys files end with. Any failure,
        // including a missing file or a permission error, becomes "", which Dash later shows as
        // "-".
        try { return System.IO.File.ReadAllText(path).Trim(); } catch (Exception) { return ""; }
    }

    // Pull the value out of lines shaped like "Machine: x86_64" - the layout
    // of /proc/cpuinfo, /proc/meminfo and lscpu's output. Returns "" if missing.
    private static string Field(string text, string key)
    {
        foreach (var line in text.Split('\n'))
        {
            // Only the first colon splits the line, so a value that itself has colons stays whole;
            // colon > 0 skips lines with no colon or one at the very start. For example "cpu MHz :
            // 2400.000" with key "cpu MHz" gives "2400.000", and the first matching line wins.
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim() == key)
                return line[(colon + 1)..].Trim();
        }
        return "";
    }

    // Show "" as "-", the same way the Windows queries' Get above does.
    private static string Dash(string text) => text == "" ? "-" : Markup.Escape(text);

    private void ShowOsUnix()
    {
        // RuntimeInformation.OSDescription is the most complete name: on Linux it is e.g.
        // "Linux 6.1.0-44-amd64", on Mac "Darwin 23.6.0 Darwin Kernel Version...".
        var name = RuntimeInformation.OSDescription;
        // kernel stays "" on a system that is neither Linux nor Mac, and Dash then prints "-".
        var kernel = "";
        if (OperatingSystem.IsLinux())
        {
            // /etc/os-release has the distribution's own name, e.g.
            // PRETTY_NAME="Ubuntu 24.04.2 LTS". Matching from the start of a line
            // means the value in quotes is PRETTY_NAME itself, not NAME= or
            // VERSION_CODENAME= which can also appear in the file
            // (regex details, see: https://learn.microsoft.com/en-us/dotnet/api/system.text.regularexpressions.regex.match?view=net-10.0)
            var pretty = Regex.Match(ReadText("/etc/os-release"), "^PRETTY_NAME=\"?([^\"\\n]*)\"?", RegexOptions.Multiline).Groups[1].Value;
            // When the file is missing or has no PRETTY_NAME line, the captured group is empty, so
            // the OSDescription text is kept.
            if (pretty != "") name = pretty;
            // osrelease holds only the kernel release, without the "Linux" prefix that
            // OSDescription carries.
            kernel = ReadText("/proc/sys/kernel/osrelease");
        }
        else if (OperatingSystem.IsMacOS())
        {
            // On Mac the product version from sw_vers replaces OSDescription, which names the
            // kernel rather than the release.
            name = $"macOS {Tools.RunProgram("sw_vers", "-productVersion").Trim()}";
            kernel = Tools.RunProgram("uname", "-r").Trim();
        }
        var table = NewTable("Operating system", "Computer", "OS", "Kernel", "Architecture");
        // OSArchitecture is the machine's architecture, not that of the running process.
        table.AddRow(Markup.Escape(Environment.MachineName), Dash(name), Dash(kernel),
            RuntimeInformation.OSArchitecture.ToString());
        AnsiConsole.Write(table);
    }

    private void ShowCpuUnix()
    {
        // Each value starts as "" so that whatever a platform can't find prints as "-"; on Mac,
        // maxFreq is never filled.
        var name = "";
        var cores = "";
        var maxFreq = "";
        if (OperatingSystem.IsLinux())
        {
            var cpuinfo = ReadText("/proc/cpuinfo");
            // model name is tried first, then Model, then lscpu's Model name; each later source is
            // used only while the name is still empty.
            name = Field(cpuinfo, "model name");
            // Some architectures (ARM) write the model differently and leave
            // "model name" out - take what lscpu reports instead.
            if (name == "") name = Field(cpuinfo, "Model");
            if (name == "") name = Field(Tools.RunProgram("lscpu", ""), "Model name");
            // "cpu cores" in /proc/cpuinfo is cores per physical CPU (the WMI
            // NumberOfCores is cores in total), so the distinct
            // physical id / core id pairs are counted instead
            var pairs = new HashSet<string>();
            // physical holds the most recent physical id line, which in /proc/cpuinfo comes before
            // core id within each logical CPU's block. Logical CPUs that share a core repeat the
            // same pair, so the set counts cores: two sockets with core ids 0 to 3 give the pairs
            // 0:0 to 1:3, eight in all. With no physical id lines the pairs are ":0", ":1" and so
            // on.
            var physical = "";
            foreach (var line in cpuinfo.Split('\n'))
            {
                if (line.StartsWith("physical id")) physical = line.Split(':')[1].Trim();
                if (line.StartsWith("core id")) pairs.Add($"{physical}:{line.Split(':')[1].Trim()}");
            }
            // With no core id lines at all, cores stays "" and shows as "-".
            if (pairs.Count > 0) cores = pairs.Count.ToString();
            var maxKhz = ReadText("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq");
            // cpuinfo_max_freq is in kHz, so 3600000 becomes 3600 MHz; integer division drops any
            // remainder.
            if (long.TryParse(maxKhz, out var khz)) maxFreq = (khz / 1000).ToString();
        }
        else if (OperatingSystem.IsMacOS())
        {
            // sysctl -n prints only the value, without the key name.
            name = Tools.RunProgram("sysctl", "-n machdep.cpu.brand_string").Trim();
            cores = Tools.RunProgram("sysctl", "-n hw.physicalcpu").Trim();
        }
        var table = NewTable("CPU", "Name", "Cores", "Threads", "Max speed (MHz)");
        // Environment.ProcessorCount is logical CPUs - the Windows NumberOfLogicalProcessors.
        table.AddRow(Dash(name), Dash(cores), Environment.ProcessorCount.ToString(), Dash(maxFreq));
        AnsiConsole.Write(table);
    }

    private void ShowGpuUnix()
    {
        var gpus = new List<string>();
        if (OperatingSystem.IsLinux())
        {
            // lspci output lines look like:
            // 07:00.0 VGA compatible controller: NVIDIA Corporation GA104 ...
            // Although it says "pci" in the title it also lists graphics and AI chips
            foreach (var line in Tools.RunProgram("lspci", "").Split('\n'))
            {
                // The first ": " follows the device class, so the text after it is the device
                // description; lines without one, such as a trailing blank line, are skipped.
                var split = line.IndexOf(": ");
                if (split <= 0) continue;
                // Only these three class names count as graphics; every other PCI device is
                // ignored.
                if (line.Contains("VGA compatible controller") || line.Contains("3D controller")
                    || line.Contains("Display controller"))
                    gpus.Add(line[(split + 2)..].Trim());
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            // Each Chipset Model line is one graphics adapter; Split(':')[1] keeps only the part
            // before any second colon.
            foreach (var line in Tools.RunProgram("system_profiler", "SPDisplaysDataType").Split('\n'))
                if (line.Contains("Chipset Model:"))
                    gpus.Add(line.Split(':')[1].Trim());
        }
        // An empty list gets a grey note instead of an empty table, and on Linux the note names
        // lspci because that is where the list comes from.
        if (gpus.Count == 0)
        {
            AnsiConsole.MarkupLine($"[grey]No GPU information available on this system{(OperatingSystem.IsLinux() ? " (it needs the lspci program)." : ".")}[/]");
            return;
        }
        var table = NewTable("GPU", "Name");
        foreach (var gpu in gpus) table.AddRow(Markup.Escape(gpu));
        AnsiConsole.Write(table);
    }

    private void ShowRamUnix()
    {
        // TotalRam is used as it is on a system that is neither Linux nor Mac, or when the Linux
        // and Mac readings fail.
        var total = TotalRam;  // GC.GetGCMemoryInfo fallback
        var used = "";
        var avail = "";
        if (OperatingSystem.IsLinux())
        {
            var meminfo = ReadText("/proc/meminfo");
            // meminfo reports kB, so each value is multiplied by 1024: MemTotal 16317864 kB gives
            // 16,709,492,736 bytes. A missing field gives 0, which leaves total unchanged.
            var reportedTotal = KiloBytes(meminfo, "MemTotal") * 1024;
            var reportedAvail = KiloBytes(meminfo, "MemAvailable") * 1024;
            if (reportedTotal > 0) total = reportedTotal;
            // Used is total minus available, so both stay blank when MemAvailable is missing; on
            // Mac they are always blank.
            if (reportedAvail > 0)
            {
                avail = Formatter.FormatSize(reportedAvail);
                used = Formatter.FormatSize(total - reportedAvail);
            }
        }
        else if (OperatingSystem.IsMacOS() &&
                 long.TryParse(Tools.RunProgram("sysctl", "-n hw.memsize").Trim(), out var bytes))
        {
            total = bytes;
        }
        var table = NewTable("RAM", "Total", "Used", "Available");
        table.AddRow(Formatter.FormatSize(total), Dash(used), Dash(avail));
        AnsiConsole.Write(table);
    }

    // A "MemTotal:       16317864 kB" line's number, in kilobytes.
    private static long KiloBytes(string meminfo, string key) =>
        long.TryParse(Field(meminfo, key).Replace("kB", "").Trim(), out var kb) ? kb : 0;

    private void ShowBoardUnix()
    {
        var maker = "";
        var model = "";
        var bios = "";
        if (OperatingSystem.IsLinux())
        {
            // Any of these dmi files that can't be read becomes "" through ReadText, and the
            // others still show.
            var dmi = "/sys/class/dmi/id/";
            maker = ReadText(dmi + "board_vendor");
            model = ReadText(dmi + "board_name");
            bios = ReadText(dmi + "bios_version");
        }
        else if (OperatingSystem.IsMacOS())
        {
            // Macs have no separate motherboard maker - Apple makes the lot
            maker = "Apple";
            model = Tools.RunProgram("sysctl", "-n hw.model").Trim();  // e.g. MacBookPro18,1
        }
        // The table appears only if at least one of the three values was found; on Mac maker is
        // always set, so this message only shows on other systems.
        if (maker == "" && model == "" && bios == "")
        {
            AnsiConsole.MarkupLine("[grey]No motherboard information available on this system.[/]");
            return;
        }
        var table = NewTable("Motherboard", "Manufacturer", "Model", "BIOS version");
        table.AddRow(Dash(maker), Dash(model), Dash(bios));
        AnsiConsole.Write(table);
    }

    private void ShowDisksUnix()
    {
        // Mac gets this note too, as does any other system that isn't Linux.
        if (!OperatingSystem.IsLinux())
        {
            AnsiConsole.MarkupLine("[grey]Disk details are only available on Windows and Linux. Use show drives to see the mounted drives.[/]");
            return;
        }
        var table = NewTable("Disks", "Model", "Size", "Interface", "Type");
        // -P gives key="value" pairs, not just the model names and sizes
        foreach (var line in Tools.RunProgram("lsblk", "-d -n -b -P -o NAME,MODEL,SIZE,TRAN,ROTA,TYPE").Split('\n'))
        {
            // Each lsblk -P line holds KEY="value" pairs; the regex collects them by key, so field
            // order doesn't matter and an empty value such as MODEL="" is kept as "".
            var fields = new Dictionary<string, string>();
            foreach (Match match in Regex.Matches(line, @"(\w+)=""([^""]*)"""))
                fields[match.Groups[1].Value] = match.Groups[2].Value;
            if (fields.GetValueOrDefault("TYPE") != "disk") continue;  // skips partitions etc
            var model = fields.GetValueOrDefault("MODEL", "").Trim();
            // A SIZE that doesn't parse leaves bytes at 0, which then prints as a formatted zero
            // size.
            long.TryParse(fields.GetValueOrDefault("SIZE", ""), out var bytes);
            // An empty model falls back to the device name; ROTA "0" means a non-rotating disk,
            // and any other value, including a missing one, is shown as HDD.
            table.AddRow(Dash(model == "" ? fields.GetValueOrDefault("NAME", "") : model), Formatter.FormatSize(bytes),
                Dash(fields.GetValueOrDefault("TRAN", "")), fields.GetValueOrDefault("ROTA") == "0" ? "SSD" : "HDD");
        }
        // Blank output, or output with no rows of type disk, leaves the table empty, so the note
        // about lsblk is printed instead.
        if (table.Rows.Count == 0)
        {
            AnsiConsole.MarkupLine("[grey]No disks found (this needs the lsblk program).[/]");
            return;
        }
        AnsiConsole.Write(table);
    }


    // A service's name, its plain-English name (which on Linux can be long, eg
    // "Canonical Livepatch Systemd Integration Service"), whether it starts itself or needs
    // starting by hand, and the process id it is currently running as - 0 if it isn't running
    // right now.
    internal static List<(string Name, string DisplayName, string StartType, int ProcessId)> ReadServices()
    {
        // Each platform reader returns the same tuple shape. ProcessId 0 means not running, which
        // DisplayServices shows as "-" and never treats as shared.
        if (OperatingSystem.IsWindows()) return ReadServicesWindows();
        if (OperatingSystem.IsLinux()) return ReadServicesLinux();
        if (OperatingSystem.IsMacOS()) return ReadServicesMac();
        // DisplayServices catches this exception and prints its message.
        throw new PlatformNotSupportedException("Services can't be listed on this system.");
    }

    // systemd keeps a single record for each service, so one "systemctl show" can be for all of
    // them at once, and --no-pager means it never stops to ask to be read in chunks.
    // UnitFileState is enabled, disabled, static or masked - anything starting with "enabled"
    // (eg "enabled-runtime") counts as Auto.
    private static List<(string Name, string DisplayName, string StartType, int ProcessId)> ReadServicesLinux()
    {
        // Listing running units first means systemctl show is asked only about running services,
        // matching what the Windows and Mac readers return.
        var result = new List<(string, string, string, int)>();
        var units = Tools.RunProgram("systemctl", "list-units --type=service --state=running --no-legend --plain --no-pager")
            .Split('\n').Select(line => line.Trim().Split(' ')[0]).Where(unit => unit.EndsWith(".service")).ToList();
        // With no running services, the second systemctl call is skipped and an empty list is
        // returned.
        if (units.Count == 0) return result;
        // Blank lines separate the services in the output, with one "key=value" line per field
        foreach (var record in Tools.RunProgram("systemctl", "show --no-pager -p Id -p Description -p MainPID -p UnitFileState " + string.Join(" ", units)).Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            // Each record is one unit, and lines are split at the first '=' only, so a Description
            // that contains '=' stays whole.
            var fields = new Dictionary<string, string>();
            foreach (var line in record.Split('\n'))
            {
                var parts = line.Split('=', 2);
                if (parts.Length == 2) fields[parts[0]] = parts[1];
            }
            // Records without an Id are skipped; the .service suffix is removed so the names read
            // like the Windows ones.
            var name = fields.GetValueOrDefault("Id", "").Replace(".service", "");
            if (name == "") continue;
            var unit = fields.GetValueOrDefault("UnitFileState", "");
            // Examples: "enabled-runtime" gives Auto, "disabled" gives Disabled, "static" gives
            // Static with its first letter capitalised, and an empty state gives "-".
            var startType = unit.StartsWith("enabled") ? "Auto" : unit == "disabled" ? "Disabled" : unit == "" ? "-" : char.ToUpper(unit[0]) + unit[1..];
            // An unparsable MainPID leaves pid at 0, the same value as a unit with no main
            // process.
            int.TryParse(fields.GetValueOrDefault("MainPID", "0"), out var pid);
            // Description falls back to the short name only when the key is absent altogether.
            result.Add((name, fields.GetValueOrDefault("Description", name), startType, pid));
        }
        return result;
    }

    // The Mac's own service manager. "launchctl list" gives a process id, a status and a label
    // on each line; lines whose first field isn't a number (the header, and services that
    // aren't running) are skipped, and the label stands in for both names.
    private static List<(string, string, string, int)> ReadServicesMac()
    {
        var result = new List<(string, string, string, int)>();
        foreach (var line in Tools.RunProgram("launchctl", "list").Split('\n'))
        {
            // Fields are split on runs of spaces and tabs, so column widths don't matter, and the
            // label is the third field.
            var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A service that isn't running prints "-" as its pid, which fails TryParse; StartType
            // is always "-" on Mac.
            if (fields.Length >= 3 && int.TryParse(fields[0], out var pid)) result.Add((fields[2], fields[2], "-", pid));
        }
        return result;
    }

    // Per-process CPU and RAM, keyed by process id: read straight from Windows there,
    // through .NET's Process class everywhere else.
    private static Dictionary<int, Counter> ReadCounters()
    {
        // Both readers return Counters in the same units, so Sample needs no platform checks of
        // its own.
        if (!OperatingSystem.IsWindows()) return ReadCountersPortable();
        return ReadCountersWindows();
    }

    // CPU time and working set from .NET for every process, stamped with the Stopwatch time
    // converted to 100-nanosecond ticks so it is in the same unit as Cpu. Processes that
    // can't be read are skipped.
    private static Dictionary<int, Counter> ReadCountersPortable()
    {
        var counters = new Dictionary<int, Counter>();
        // now is taken once before the loop, so every process in this reading shares one
        // timestamp. GetTimestamp divided by Frequency gives seconds, and multiplying by
        // TicksPerSecond (10,000,000) gives 100-nanosecond ticks.
        var now = (ulong)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * TimeSpan.TicksPerSecond);
        foreach (var process in Process.GetProcesses())
        {
            // A process that exits or refuses access during the loop throws and is left out, so
            // Sample later marks it unmeasured; Dispose runs either way.
            try { counters[process.Id] = new Counter((ulong)process.TotalProcessorTime.Ticks, now, (ulong)process.WorkingSet64); }
            catch (Exception) { }
            finally { process.Dispose(); }
        }
        return counters;
    }

    // The ids of the processes that belong to the user running this, from one `id -u`
    // and one `ps` over every process.
    private static HashSet<int> CurrentUserProcessIds()
    {
        var ids = new HashSet<int>();
        // id -u prints the numeric user id, which is compared as text with the trimmed uid column
        // from ps.
        var me = Tools.RunProgram("id", "-u").Trim();
        // The trailing '=' on each column name suppresses ps's header line, so every line holds
        // only a pid and a uid.
        foreach (var line in Tools.RunProgram("ps", "-axo pid=,uid=").Split('\n'))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Lines that aren't exactly two fields, including the blank last line, are skipped.
            if (fields.Length == 2 && fields[1] == me && int.TryParse(fields[0], out var id)) ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Every hardware table gets the same rounded grey border, a yellow title and cyan column
    /// headings; titles and column names are Spectre markup, so they must not contain unescaped
    /// square brackets.
    /// </summary>
    private static Table NewTable(string title, params string[] columns)
    {
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        table.Title($"[yellow]{title}[/]");
        foreach (var column in columns) table.AddColumn($"[cyan]{column}[/]");
        return table;
    }


    // The system query run with WMI: just like the PowerShell commands
    // Get-CimInstance -ClassName <wmiClass>.
    // The optional `where` adds a WHERE clause to the query.
    [SupportedOSPlatform("windows")]
    private static List<ManagementObject> Query(string wmiClass, string where = "")
    {
        // Results are copied into a list so callers can go through them after the searcher is
        // disposed.
        var found = new List<ManagementObject>();
        // IDisposable - using closes the wmi searcher properly
        using var searcher = new ManagementObjectSearcher("SELECT * FROM " + wmiClass + (where == "" ? "" : " WHERE " + where));
        // Get runs the query, and each ManagementObject is added in the order WMI returns them.
        foreach (ManagementObject item in searcher.Get()) found.Add(item);
        return found;
    }

    // Most WMI values are strings already; some props (like numeric flags)
    // are numbers. Converts them to trimmed, escaped text, or "-" when missing.
    [SupportedOSPlatform("windows")]
    private static string Get(ManagementObject item, string property)
    {
        // Markup.Escape is needed because WMI text, such as a product name, can contain square
        // brackets that Spectre would read as markup tags.
        var value = item[property];
        return value != null ? Markup.Escape(value.ToString()!.Trim()) : "-";
    }

    // Size-properties: this formats it into displayed in MB, GB, etc via the Formatter,
    [SupportedOSPlatform("windows")]
    private static string Size(ManagementObject item, string property)
    {
        // Convert.ToInt64 accepts numeric values as well as numeric strings, so the property's WMI
        // type doesn't matter as long as the value fits in a long.
        var value = item[property];
        return value != null ? Formatter.FormatSize(Convert.ToInt64(value)) : "-";
    }

    // Show the running services, greatest RAM first. The % figures are of the
    // whole machine - which matters here because services can share one process
    // (many Windows ones share a few "svchost" processes), and each of those
    // services then shows the whole shared process's figures, marked with a *.
    public void DisplayServices(string filter = "", bool useRegex = false)
    {
        // An invalid pattern makes Tools.MakeMatcher throw ArgumentException, which is reported
        // before anything is measured, so the one-second wait is skipped.
        Regex? matcher;
        try { matcher = filter == "" ? null : Tools.MakeMatcher(filter, useRegex, true); }
        catch (ArgumentException e)
        {
            AnsiConsole.MarkupLine($"[red]That is not a valid regular expression:[/] {Markup.Escape(e.Message)}");
            return;
        }
        // Sample runs before the service list is read, so a service whose process ended in between
        // gets no ProcInfo and shows dashes.
        var byPid = Sample();
        var services = new List<(string Name, string DisplayName, string StartType, ProcInfo? Process, int Pid)>();
        try
        {
            foreach (var service in ReadServices())
            {
                // TryGetValue leaves process null when the pid isn't in the sample, which includes
                // pid 0 for services that aren't running.
                byPid.TryGetValue(service.ProcessId, out var process);
                services.Add((service.DisplayName, service.Name, service.StartType, process, service.ProcessId));
            }
        }
        catch (Exception e)
        {
            AnsiConsole.MarkupLine($"[red]Could not read the list of services from Windows:[/] {Markup.Escape(e.Message)}");
            return;
        }
        // A service matches on either of its names or on its process's name, so filtering for a
        // host process name lists every service that process carries.
        var shown = services.Where(s => matcher == null || Tools.IsMatch(matcher, s.Name) || Tools.IsMatch(matcher, s.DisplayName) || (s.Process != null && Tools.IsMatch(matcher, s.Process.Name))).ToList();
        if (shown.Count == 0)
        {
            // The message differs when a filter is set, so an empty result can be told apart from
            // having no services at all.
            AnsiConsole.MarkupLine(filter == "" ? "[yellow]No running services found.[/]" : $"[yellow]No running services match[/] '{Markup.Escape(filter)}'.");
            return;
        }
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        table.AddColumn("[yellow]Service[/]");
        table.AddColumn("[yellow]Name[/]");
        table.AddColumn(new TableColumn("[yellow]PID[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]RAM[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]RAM %[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]CPU %[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]CPU time[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]Cores[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]Start[/]").NoWrap());
        var anyShared = false;
        // Services without a process sort as 0 and end up at the bottom.
        foreach (var service in shown.OrderByDescending(s => s.Process?.Ram ?? 0))
        {
            // Sharing is counted over the full, unfiltered list, so the star still appears when
            // the other services on that pid are filtered out.
            var share = service.Pid != 0 && services.Count(s => s.Pid == service.Pid) > 1;
            if (share) anyShared = true;
            var usage = UsageCells(service.Process);
            // usage holds the five cells RAM, RAM %, CPU %, CPU time and Cores, in the same order
            // as the columns added above.
            table.AddRow($"[cyan]{Markup.Escape(service.Name)}[/]", $"[grey]{Markup.Escape(service.DisplayName)}[/]", $"[grey]{(service.Pid == 0 ? "-" : service.Pid.ToString())}{(share ? "*" : "")}[/]", usage[0], usage[1], usage[2], usage[3], usage[4], service.StartType == "Auto" ? "[green]Auto[/]" : service.StartType == "Disabled" ? "[red]Disabled[/]" : service.StartType);
        }
        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"[grey]{shown.Count} running service{(shown.Count == 1 ? "" : "s")}, largest RAM use first. CPU is measured over 1 second.[/]");
        if (anyShared)
            AnsiConsole.MarkupLine("[grey]* = runs in a process shared with other services, so RAM and CPU are for the whole process.[/]");
        AnsiConsole.MarkupLine(CpuNote());
    }

    // The user's applications, with all processes of the same name counted together.
    // On Windows an app is a process with a visible window. Elsewhere there are no
    // window titles, so it's every process that belongs to the user running `show`.
    public void DisplayApps(string filter = "", bool useRegex = false)
    {
        Regex? matcher;
        try { matcher = filter == "" ? null : Tools.MakeMatcher(filter, useRegex, true); }
        catch (ArgumentException e)
        {
            AnsiConsole.MarkupLine($"[red]That is not a valid regular expression:[/] {Markup.Escape(e.Message)}");
            return;
        }
        var all = Sample().Values.ToList();
        // mine is null on Windows, and that null acts as the platform switch for the rest of the
        // method: it decides which names count as apps, the row limit and the closing note.
        HashSet<int>? mine = OperatingSystem.IsWindows() ? null : CurrentUserProcessIds();
        if (mine != null) all = all.Where(p => mine.Contains(p.Pid)).ToList();
        var apps = new List<ProcInfo>();
        var grouped = new Dictionary<string, int>();
        // On Windows only names with at least one titled process are used, but all processes of
        // that name are then counted, with or without a window.
        foreach (var name in all.Where(p => mine != null || p.Title != "").Select(p => p.Name).Distinct())
        {
            var group = all.Where(p => p.Name == name).ToList();
            // The largest process with a window if there is one, otherwise the largest.
            var withWindow = group.Where(p => p.Title != "");
            // For example, with three processes of one name, one with a window using 50 MB and two
            // without using 300 MB each, the 50 MB one is chosen, and its pid and title are kept.
            var chosen = withWindow.OrderByDescending(p => p.Ram).FirstOrDefault() ?? group.OrderByDescending(p => p.Ram).First();
            if (matcher == null || Tools.IsMatch(matcher, name) || Tools.IsMatch(matcher, chosen.Title))
            {
                // The app record sums RAM, CPU time, cores and threads over the whole group,
                // counts CPU as known if any member was measured, and takes the earliest start
                // time, with Min skipping null start times.
                apps.Add(new ProcInfo(chosen.Pid, name, group.Sum(p => p.Ram),
                    group.Any(p => p.CpuKnown), TimeSpan.FromTicks(group.Sum(p => p.CpuTime.Ticks)),
                    group.Sum(p => p.Cores), group.Sum(p => p.Threads),
                    chosen.Title, group.Min(p => p.Started)));
                // grouped keeps the process count for each name for the Procs column, since
                // ProcInfo has no field for it.
                grouped[name] = group.Count;
            }
        }
        // On Windows with no filter, an empty list means no process had a window title.
        if (apps.Count == 0)
        {
            AnsiConsole.MarkupLine(filter == "" ? "[yellow]No apps with a window found.[/]" : $"[yellow]No apps match[/] '{Markup.Escape(filter)}'.");
            return;
        }
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        table.AddColumn("[yellow]App[/]");
        table.AddColumn("[yellow]Window[/]");
        table.AddColumn(new TableColumn("[yellow]Procs[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]RAM[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]RAM %[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]CPU %[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]CPU time[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]Cores[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]Running for[/]").NoWrap());
        // Where every program the user runs counts as an app there are more than fit
        // one screen, so only the largest 30 are shown
        var limit = mine != null ? 30 : apps.Count;
        // On Windows limit equals apps.Count, so Take keeps every app.
        foreach (var app in apps.OrderByDescending(a => a.Ram).Take(limit))
        {
            var usage = UsageCells(app);
            // Titles longer than 36 characters are cut to 35 plus an ellipsis, so a cell never
            // holds more than 36.
            var title = app.Title.Length > 36 ? app.Title[..35] + "…" : app.Title;
            // Started is null when the start time couldn't be read, and then "-" is shown.
            table.AddRow($"[cyan]{Markup.Escape(app.Name)}[/]", Markup.Escape(title), $"[grey]{grouped[app.Name]}[/]",
                usage[0], usage[1], usage[2], usage[3], usage[4],
                app.Started is { } t ? FormatAge(DateTime.Now - t) : "-");
        }
        AnsiConsole.Write(table);
        // The total is summed over every matching app, including any beyond the 30 shown; for
        // example, 4 GiB used on a 16 GiB machine prints 25%.
        var totalRam = apps.Sum(a => a.Ram);
        AnsiConsole.MarkupLine($"[grey]{apps.Count} app{(apps.Count == 1 ? "" : "s")}{(mine != null ? "" : " with a window")}, using {Formatter.FormatSize(totalRam)} of RAM ({totalRam * 100.0 / TotalRam:0.#}%) between them, largest first. CPU is measured over 1 second.[/]");
        AnsiConsole.MarkupLine(CpuNote());
        if (mine != null)
        {
            // The note explains why the Window column is empty outside Windows and, when more than
            // 30 apps matched, that the list was cut.
            AnsiConsole.MarkupLine($"[grey]Window titles are only available on Windows. Here an app is any program you are running" +
                $"{(apps.Count <= limit ? "." : $", and only the largest {limit} are shown.")}[/]");
        }
    }

    private static Dictionary<int, Counter> ReadCountersWindows()
    {
        var counters = new Dictionary<int, Counter>();
        // The entry offsets read below assume the 64-bit layout, so in a 32-bit process the method
        // returns an empty set and every process shows as unmeasured.
        if (nint.Size != 8) return counters;
        const int informationClass = 5;  // SYSTEM_PROCESS_INFORMATION
        // The buffer starts at 1 MiB, and the loop below grows it whenever the call reports it is
        // too small.
        var length = 1 << 20;
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            int status;
            // The loop repeats while the call returns the status it treats as too small,
            // reallocating to the reported need plus 64 KiB, since processes can start between
            // calls.
            while ((status = NtQuerySystemInformation(informationClass, buffer, length, out var needed))
                == unchecked((int)0xC0000004))
            {
                length = needed + 65536;
                buffer = Marshal.ReAllocHGlobal(buffer, length);
            }
            // Any other failure returns an empty dictionary rather than throwing.
            if (status != 0) return counters;
            // Converts a QueryPerformance amount into the same unit as
            // UserTime/KernelTime (they're in 100 nanoseconds), so the two Counter fields
            // the rest of show subtracts agree on a unit.
            var now = (ulong)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * TimeSpan.TicksPerSecond);
            // Entries are chained: each starts with the byte offset to the next one, and 0 marks
            // the last, so the walk adds next to offset until it reads 0.
            var offset = 0;
            while (true)
            {
                var entry = buffer + offset;
                var next = Marshal.ReadInt32(entry, 0);
                var working = Marshal.ReadInt64(entry, 8);
                var kernel = Marshal.ReadInt64(entry, 40);
                var user = Marshal.ReadInt64(entry, 48);
                var pid = (int)Marshal.ReadIntPtr(entry, 80);
                // CPU is kernel time plus user time, both already in 100-nanosecond ticks,
                // matching the units of ReadCountersPortable.
                counters[pid] = new Counter((ulong)(kernel + user), now, (ulong)working);
                if (next == 0) break;
                offset += next;
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return counters;
    }

    // One ENUM_SERVICE_STATUS_PROCESS entry: pointers to the service's name and display name,
    // then its status, including its current state (4 = running) and its process id.
    private struct ServiceEntry
    {
        /// <summary>
        /// Field order and sizes must stay as they are: PtrToStructure maps them in sequence onto
        /// the native entry, and Marshal.SizeOf of this struct sets the step between entries.
        /// </summary>
        public nint Name;
        public nint Display;
        public uint Type;
        public uint State;
        public uint Controls;
        public uint ExitCode;
        public uint SpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        /// <summary>
        /// ProcessId is 0 when the service has no process, which the rest of the code treats as not
        /// running.
        /// </summary>
        public uint ProcessId;
        public uint Flags;
    }

    // The buffer size needed is found with bufferSize 0, the same call a second time does the work.
    [SupportedOSPlatform("windows")]
    private static List<(string Name, string DisplayName, string StartType, int ProcessId)> ReadServicesWindows()
    {
        var result = new List<(string, string, string, int)>();
        // A zero handle means the manager couldn't be opened, and the Win32 error becomes the
        // exception that DisplayServices reports.
        var manager = OpenSCManager(null, null, 4);  // enumerate services
        if (manager == nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        var buffer = nint.Zero;
        try
        {
            uint resume = 0;
            // This first call has no buffer to fill, so only needed is kept from it and its return
            // value is ignored.
            EnumServicesStatusEx(manager, 0, 48, 1, nint.Zero, 0, out var needed, out _, ref resume, null);
            var size = needed + 4096;  // a few services more or less shouldn't be an error
            buffer = Marshal.AllocHGlobal((int)size);
            // resume is reset so the second call starts again from the first service.
            resume = 0;
            if (!EnumServicesStatusEx(manager, 0, 48, 1, buffer, size, out needed, out var returned, ref resume, null))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Entries sit back to back, so entry i is at buffer plus i times the struct size.
            var entry = Marshal.SizeOf<ServiceEntry>();
            for (var i = 0; i < returned; i++)
            {
                var service = Marshal.PtrToStructure<ServiceEntry>(buffer + i * entry);
                if (service.State != 4) continue;
                // The strings are copied with PtrToStringUni before the finally block frees the
                // buffer, so nothing returned points into it.
                var name = Marshal.PtrToStringUni(service.Name) ?? "";
                var display = Marshal.PtrToStringUni(service.Display) ?? "";
                // Runs of whitespace, including line breaks, collapse to single spaces so each
                // display name stays on one table line.
                display = Regex.Replace(display, @"\s+", " ").Trim();
                result.Add((name, display, StartType(name), (int)service.ProcessId));
            }
        }
        finally
        {
            // The buffer is freed only if it was allocated, and the manager handle is always
            // closed.
            if (buffer != nint.Zero) Marshal.FreeHGlobal(buffer);
            CloseServiceHandle(manager);
        }
        return result;
    }

    // A service's registry record says whether it starts when the machine does (Auto), is only
    // started by hand (Manual) or won't start at all (Disabled); Boot and System are
    // drivers and kernel components that start even earlier. Anything else is "-".
    [SupportedOSPlatform("windows")]
    private static string StartType(string serviceName)
    {
        try
        {
            // A missing key gives null and therefore "-"; the Start value is a DWORD, which the
            // registry API returns as int, so a value of any other type also gives "-".
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
            return key?.GetValue("Start") is int start ? start switch { 0 => "Boot", 1 => "System", 2 => "Auto", 3 => "Manual", 4 => "Disabled", _ => "-" } : "-";
        }
        catch (Exception) { return "-"; }
    }


    // Gathers per-process CPU and RAM use, for the whole machine. CPU is the part that takes
    // any time: a process only accumulates CPU time while it runs, so the figure is the gap
    // between two readings a second apart - which is why this pauses and shows a status line
    // while it does.
    private static Dictionary<int, ProcInfo> Sample()
    {
        // The whole measurement runs inside a Spectre status spinner, and the dictionary returned
        // by the callback is what Sample returns.
        return AnsiConsole.Status().Start("Measuring CPU use (1 second)...", ctx =>
        {
            var before = ReadCounters();
            // elapsed is computed from the two readings' own timestamps, so a sleep that runs
            // longer than asked still gives a correct rate.
            Thread.Sleep(1000);
            var after = ReadCounters();
            // Names, threads, titles and start times come from a third snapshot taken after the
            // counters, so a process that started during the second has no earlier reading and
            // shows as unmeasured.
            var processes = Process.GetProcesses();
            var byPid = new Dictionary<int, ProcInfo>();
            foreach (var process in processes)
            {
                try
                {
                    // measured needs the pid in both readings; if either lacks it, cpuTime and
                    // cores stay 0 and CpuKnown is false, which UsageCells shows as dashes.
                    var measured = before.ContainsKey(process.Id) && after.ContainsKey(process.Id);
                    var cpuTime = TimeSpan.Zero;
                    var cores = 0.0;
                    var ram = process.WorkingSet64;
                    if (measured)
                    {
                        var earlier = before[process.Id];
                        var later = after[process.Id];
                        // Both readings are in 100-nanosecond ticks, so CPU seconds over
                        // elapsed seconds is the fraction of one core the process used.
                        var elapsed = (later.At - earlier.At) / (double)TimeSpan.TicksPerSecond;
                        // For example, earlier.Cpu 10,000,000 and later.Cpu 15,000,000 ticks with
                        // 1.0 s elapsed give 0.5 cores; a busy multi-threaded process can go above
                        // 1.
                        cores = elapsed > 0 ? Math.Max(0, (later.Cpu - earlier.Cpu) / (double)TimeSpan.TicksPerSecond / elapsed) : 0;
                        // cpuTime is the total since the process started, taken from the later
                        // reading, not the difference between the two.
                        cpuTime = TimeSpan.FromSeconds(later.Cpu / (double)TimeSpan.TicksPerSecond);
                        // The counter's working set replaces the Process value only when it is
                        // nonzero.
                        if (later.Ram > 0) ram = (long)later.Ram;
                    }
                    // Each optional property is read through TryGet, so one unreadable property
                    // doesn't drop the whole process; any other exception skips the process, and
                    // Dispose runs either way.
                    byPid[process.Id] = new ProcInfo(process.Id, process.ProcessName, ram, measured, cpuTime, cores,
                        TryGet(() => process.Threads.Count, 0), TryGet(() => process.MainWindowTitle, "")!,
                        TryGet<DateTime?>(() => process.StartTime, null));
                }
                catch (Exception) { }
                finally { process.Dispose(); }
            }
            return byPid;
        });
    }

    // "% of RAM" as context next to a size, and whether it is worth highlighting.
    private static string[] UsageCells(ProcInfo? process)
    {
        // A null process, such as a service that isn't running, gets five plain dashes.
        if (process == null) return ["-", "-", "-", "-", "-"];
        // RAM % is measured against TotalRam: 5% and above is red, 1% and above yellow, so 1.6 GB
        // on a 16 GB machine is 10% and red.
        var ramPercent = process.Ram * 100.0 / TotalRam;
        var ramColour = ramPercent >= 5 ? "red" : ramPercent >= 1 ? "yellow" : "cyan";
        // Without a CPU measurement only the RAM cells are filled, and the three CPU cells are
        // grey dashes.
        if (!process.CpuKnown) return [$"[{ramColour}]{Formatter.FormatSize(process.Ram)}[/]", $"[{ramColour}]{ramPercent:0.0}%[/]", "[grey]-[/]", "[grey]-[/]", "[grey]-[/]"];
        // CPU % spreads cores over all logical processors: 0.5 cores on 8 gives 6.25%, which is
        // yellow; 25% and above is red.
        var cpuPercent = process.Cores * 100.0 / Environment.ProcessorCount;
        var cpuColour = cpuPercent >= 25 ? "red" : cpuPercent >= 5 ? "yellow" : "cyan";
        return [$"[{ramColour}]{Formatter.FormatSize(process.Ram)}[/]", $"[{ramColour}]{ramPercent:0.0}%[/]",
            $"[{cpuColour}]{cpuPercent:0.0}%[/]", FormatCpuTime(process.CpuTime), $"[{cpuColour}]{process.Cores:0.00}[/]"];
    }

    /// <summary>
    /// Printed under both the services table and the apps table, so the three CPU columns are
    /// explained in one place.
    /// </summary>
    private static string CpuNote() =>
        $"[grey]CPU % is of all {Environment.ProcessorCount} logical cores. Cores is the same use counted in cores (1.00 = one whole core). CPU time is the total it has used since it started.[/]";

    /// <summary>
    /// Returns fallback on any exception thrown by read.
    /// </summary>
    private static T? TryGet<T>(Func<T> read, T? fallback)
    {
        try { return read(); } catch (Exception) { return fallback; }
    }

    private static string FormatCpuTime(TimeSpan t)
    {
        // Examples: 3725 s gives "1h 02m", 125 s gives "2m 05s", and 4.26 s gives "4.3s".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:00}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds:00}s";
        return $"{t.TotalSeconds:0.0}s";
    }

    // "2d 4h" rather than a raw duration for long-running apps.
    private static string FormatAge(TimeSpan t)
    {
        // Examples: 2 days 4 hours gives "2d 4h" and 90 minutes gives "1h 30m"; a negative span,
        // such as a start time ahead of the clock, prints "0m".
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:00}m";
        return $"{Math.Max(0, (int)t.TotalMinutes)}m";
    }
}
