/*
 * Lists the TCP and UDP sockets that accept connections. It reads the output of netstat on
 * Windows, ss on Linux or lsof on macOS, and falls back to the .NET IP stack when these give
 * nothing. Display collects the listeners and resolves each PID once to a process name and its
 * hosted services. It can narrow the list by port number or by name, then folds consecutive ports
 * into ranges and renders a Spectre.Console table with totals. Each parser reduces its tool's
 * lines to Listener records through SplitEndpoint.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Spectre.Console;

namespace show;

public class Ports
{
    // Well-known services for the ports you actually see.
    private static readonly Dictionary<int, string> KnownPorts = new()
    {
        { 21, "FTP" }, { 22, "SSH" }, { 23, "Telnet" }, { 25, "SMTP" },
        { 53, "DNS" }, { 67, "DHCP" }, { 68, "DHCP" }, { 80, "HTTP" },
        { 88, "Kerberos" }, { 123, "NTP" }, { 135, "RPC" }, { 137, "NetBIOS" },
        { 138, "NetBIOS" }, { 139, "NetBIOS" }, { 389, "LDAP" }, { 443, "HTTPS" },
        { 445, "SMB" }, { 1433, "SQL Server" }, { 1900, "UPnP" }, { 3306, "MySQL" },
        { 3389, "RDP" }, { 5353, "mDNS" }, { 5432, "PostgreSQL" }, { 5900, "VNC" },
        { 8080, "HTTP alt" },
    };

    // One listening socket, and who owns it.
    private record Listener(string Protocol, string Address, int Port, int Pid);

    // A row of the table: ports that all do the same thing, because one piece
    // of software opened a whole block of them.
    private record PortRange(string Protocol, string Address, int Pid, int First, int Last);

    public void Display(string filter = "")
    {
        // Distinct relies on record value equality, so a socket reported twice becomes one
        // listener and Group never sees the same port twice in a run.
        var listeners = GetListeners().Distinct().ToList();
        var services = GetServices();
        // Names are resolved once per PID because both the filter and the table read them, and
        // every PID in the list gets an entry, so the later indexer lookups cannot miss.
        var processNames = new Dictionary<int, string>();
        foreach (int pid in listeners.Select(l => l.Pid).Distinct())
            processNames[pid] = ProcessName(pid);

        if (filter != "")
        {
            // Any filter that parses as an integer is taken as a port, so only non-numeric text
            // reaches the name search.
            if (int.TryParse(filter, out int port))
            {
                // "Is port 8080 open?"
                listeners = listeners.Where(l => l.Port == port).ToList();
                if (listeners.Count == 0)
                {
                    AnsiConsole.MarkupLine($"[red]Port {port} is closed[/] - nothing is listening on it.");
                    return;
                }
            }
            else
            {
                // A name matches either the process ("mysqld") or the service
                // ("MySQL80") - which one answers to it depends on how it was installed.
                listeners = listeners.Where(l =>
                    processNames[l.Pid].Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    ServiceName(services, l.Pid).Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
                if (listeners.Count == 0)
                {
                    // The filter is user text, and escaping keeps any square brackets in it from
                    // being read as Spectre markup.
                    AnsiConsole.MarkupLine($"[red]No open ports found[/] for '{Markup.Escape(filter)}'.");
                    return;
                }
            }
        }

        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        table.AddColumn(new TableColumn("[yellow]Port[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]Proto[/]").NoWrap());
        table.AddColumn(new TableColumn("[yellow]Status[/]").NoWrap());
        table.AddColumn("[yellow]Known as[/]");
        table.AddColumn("[yellow]Process[/]");
        table.AddColumn(new TableColumn("[yellow]PID[/]").NoWrap());
        table.AddColumn("[yellow]Service[/]");
        table.AddColumn(new TableColumn("[yellow]Address[/]").NoWrap());

        // Counts ports bound to a wildcard address, adding a whole collapsed range at once or one
        // per listed port.
        int wide = 0;

        foreach (PortRange range in Group(listeners))
        {
            bool anywhere = range.Address == "0.0.0.0" || range.Address == "::";
            bool localOnly = range.Address == "127.0.0.1" || range.Address == "::1";
            string addressColor = anywhere ? "yellow" : (localOnly ? "green" : "cyan");

            // A block that one process opened in a single go.
            string process = "[yellow]" + Markup.Escape(processNames[range.Pid]) + "[/]";
            string service = Markup.Escape(ServiceName(services, range.Pid));
            string address = $"[{addressColor}]{Markup.Escape(range.Address)}[/]";

            // Five or more consecutive ports collapse into one row: 5000-5004 has a difference of
            // 4 and a count of 5, while 5000-5003 is listed as four rows.
            if (range.Last - range.First >= 4)
            {
                int count = range.Last - range.First + 1;
                table.AddRow(
                    $"[cyan]{range.First}-{range.Last}[/]",
                    $"[grey]{range.Protocol}[/]",
                    "[green]Open[/]",
                    $"[grey]{count} ports[/]",
                    process, $"[grey]{range.Pid}[/]", service, address);
                if (anywhere) wide += count;
                continue;
            }

            for (int port = range.First; port <= range.Last; port++)
            {
                // Only single rows get a well-known name; a collapsed row shows its port count in
                // this column instead.
                string knownAs = KnownPorts.ContainsKey(port) ? KnownPorts[port] : "-";
                table.AddRow(
                    $"[cyan]{port}[/]",
                    $"[grey]{range.Protocol}[/]",
                    "[green]Open[/]",
                    knownAs,
                    process,
                    $"[grey]{range.Pid}[/]",
                    service,
                    address);
                if (anywhere) wide++;
            }
        }

        AnsiConsole.Write(table);
        // Totals count filtered listeners, not table rows, so a collapsed range of 5 adds 5.
        int tcp = listeners.Count(l => l.Protocol == "TCP");
        int udp = listeners.Count(l => l.Protocol == "UDP");
        AnsiConsole.MarkupLine($"[grey]{listeners.Count} open ports ({tcp} TCP, {udp} UDP).[/]");
        AnsiConsole.MarkupLine($"[yellow]Yellow[/] [grey]address = reachable from any network ({wide} ports),[/] [green]green[/] [grey]= this PC only.[/]");
    }

    private static List<Listener> GetListeners()
    {
        List<Listener> listeners;
        // On macOS, lsof runs twice because the TCP query is limited to the LISTEN state, which
        // has no UDP counterpart; the two results are concatenated.
        if (OperatingSystem.IsWindows())
            listeners = ParseNetstat(Tools.RunProgram("netstat", "-ano"));
        else if (OperatingSystem.IsLinux())
            listeners = ParseSs(Tools.RunProgram("ss", "-H -lntup"));
        else if (OperatingSystem.IsMacOS())
            listeners = ParseLsof(Tools.RunProgram("lsof", "-nP -iTCP -sTCP:LISTEN")).Concat(ParseLsof(Tools.RunProgram("lsof", "-nP -iUDP"))).ToList();
        else
            listeners = [];

        // When the commands give nothing, the managed stacks - TCP and UDP,
        // without PID or process name - are the fallback, and better than an empty table.
        return listeners.Count > 0 ? listeners : FromDotNet();
    }

    // ":" can't split "[::1]:5432" or "fe80::1%15:41643" from the left - that
    // would squeeze the port into the address - so it always splits from the right.
    private static (string Address, int Port) SplitEndpoint(string text)
    {
        int colon = text.LastIndexOf(':');
        // Text with no colon, with a non-numeric tail such as "*:*", or a connection such as lsof's
        // "10.0.0.5:54321->10.0.0.1:53", whose last colon is the peer's, yields port -1, which
        // every parser skips: a connected socket is not an open port.
        if (colon < 0 || text.Contains("->") || !int.TryParse(text[(colon + 1)..], out int port))
            return ("", -1);
        string address = text[..colon].Trim('[', ']').Split('%')[0];
        return (address == "*" ? "0.0.0.0" : address, port);
    }

    private static List<Listener> ParseNetstat(string output)
    {
        var listeners = new List<Listener>();
        foreach (string line in output.Split('\n'))
        {
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // netstat -ano prints TCP lines with a state column (five fields) and UDP lines
            // without one (four fields); headers and blank lines fail both tests.
            bool tcp = parts.Length == 5 && parts[0] == "TCP";
            bool udp = parts.Length == 4 && parts[0] == "UDP";
            if (!tcp && !udp) continue;

            // A TCP listener's peer is 0.0.0.0:0 - anything else is a connection.
            if (tcp && parts[2] != "0.0.0.0:0" && parts[2] != "[::]:0") continue;

            var (address, port) = SplitEndpoint(parts[1]);
            // The PID is the last column for both protocols, and a line is dropped if its local
            // endpoint or PID doesn't parse.
            if (port < 0 || !int.TryParse(parts[^1], out int pid)) continue;
            listeners.Add(new Listener(parts[0], address, port, pid));
        }
        return listeners;
    }

    private static List<Listener> ParseSs(string output)
    {
        var listeners = new List<Listener>();
        foreach (string line in output.Split('\n'))
        {
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // With -H there is no header; the local endpoint is field 4 and the owning process
            // field 6, which ss omits when it can't see the owner.
            if (parts.Length < 6) continue;
            string protocol = parts[0] == "tcp" ? "TCP" : (parts[0] == "udp" ? "UDP" : "");
            var (address, port) = SplitEndpoint(parts[4]);
            if (protocol == "" || port < 0) continue;

            // users:(("postgres",pid=535,fd=6))
            Match pid = parts.Length > 6 ? Regex.Match(parts[6], @"pid=(\d+)") : Match.Empty;
            // Without a pid= match the PID is 0, which ProcessName shows as "-" off Windows.
            listeners.Add(new Listener(protocol, address, port, pid.Success ? int.Parse(pid.Groups[1].Value) : 0));
        }
        return listeners;
    }

    private static List<Listener> ParseLsof(string output)
    {
        var listeners = new List<Listener>();
        foreach (string line in output.Split('\n'))
        {
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // lsof columns put the PID at 1, the protocol at 7 and the endpoint at 8; the header
            // line starts with COMMAND, and any trailing "(LISTEN)" token is ignored.
            if (parts.Length < 9 || parts[0] == "COMMAND") continue;
            if (parts[7] != "TCP" && parts[7] != "UDP") continue;
            var (address, port) = SplitEndpoint(parts[8]);
            if (port < 0 || !int.TryParse(parts[1], out int pid)) continue;
            listeners.Add(new Listener(parts[7], address, port, pid));
        }
        return listeners;
    }

    // Last resort: the managed API names no owning process, so the PID is 0.
    private static List<Listener> FromDotNet()
    {
        var listeners = new List<Listener>();
        IPGlobalProperties info = IPGlobalProperties.GetIPGlobalProperties();
        foreach (IPEndPoint endpoint in info.GetActiveTcpListeners())
            listeners.Add(new Listener("TCP", endpoint.Address.ToString().Split('%')[0], endpoint.Port, 0));
        foreach (IPEndPoint endpoint in info.GetActiveUdpListeners())
            listeners.Add(new Listener("UDP", endpoint.Address.ToString().Split('%')[0], endpoint.Port, 0));
        return listeners;
    }

    private static List<PortRange> Group(List<Listener> listeners)
    {
        var ranges = new List<PortRange>();
        // Sorting by protocol, address, PID and then port puts one owner's ports side by side, so
        // a run can grow by checking only the last range added.
        foreach (Listener listener in listeners
            .OrderBy(l => l.Protocol).ThenBy(l => l.Address)
            .ThenBy(l => l.Pid).ThenBy(l => l.Port))
        {
            PortRange? last = ranges.Count > 0 ? ranges[^1] : null;
            // A port extends the last range only when it is exactly one past its end with the same
            // owner: ports 5000, 5001 and 5002 give 5000-5002, and 5004 starts a new range.
            if (last != null && last.Protocol == listener.Protocol && last.Address == listener.Address
                && last.Pid == listener.Pid && last.Last + 1 == listener.Port)
                ranges[^1] = last with { Last = listener.Port };
            else
                ranges.Add(new PortRange(listener.Protocol, listener.Address, listener.Pid, listener.Port, listener.Port));
        }
        // The rows are re-sorted by first port so the table reads in port order, with TCP before
        // UDP on equal ports.
        return ranges.OrderBy(r => r.First).ThenBy(r => r.Protocol).ToList();
    }

    private static string ProcessName(int pid)
    {
        // PID 0 is what ss gives when it can't see the owner and what the fallback always gives;
        // on Windows it is the PID netstat assigns to the idle process.
        if (pid == 0) return OperatingSystem.IsWindows() ? "System Idle" : "-";
        try
        {
            return Process.GetProcessById(pid).ProcessName;
        }
        catch
        {
            return "-";
        }
    }

    // The display names of the services, by the PID of the process that hosts them.
    private static Dictionary<int, List<string>> GetServices()
    {
        var services = new Dictionary<int, List<string>>();
        try
        {
            foreach (var (name, display, _, pid) in Pc.ReadServices())
            {
                // Services are grouped by host PID in the order they are read, so the first one
                // read becomes the name shown.
                if (!services.ContainsKey(pid)) services[pid] = new List<string>();
                services[pid].Add(display);
            }
        }
        catch { }
        return services;
    }

    // The first display name, shortened if long, with a count of the other
    // services the same process runs.
    private static string ServiceName(Dictionary<int, List<string>> services, int pid)
    {
        // Any PID without services, including 0 from the fallback, shows "-".
        if (!services.ContainsKey(pid)) return "-";
        string first = services[pid][0];
        // Names over 22 characters are cut to 21 plus an ellipsis, so a 30-character name is shown
        // as 22 characters.
        string text = first.Length > 22 ? first[..21] + "…" : first;
        // A process hosting three services shows the first name followed by " (+2)".
        return services[pid].Count == 1 ? text : $"{text} (+{services[pid].Count - 1})";
    }
}
