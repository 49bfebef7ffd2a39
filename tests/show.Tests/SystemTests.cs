/*
 * The commands that read this machine: ports, apps, services (through the systemctl stand-in in
 * stubs/bin), ip and net. Each starts the processes or listeners it looks for.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace show.Tests;

public class SystemTests
{
    // A python3 web server on a free port of 127.0.0.1, so its port and its process can be found.
    private static (Process Server, int Port) StartServer()
    {
        // Binding to port 0 lets the system pick a free port. Stopping the listener releases that
        // number so the python server can bind it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Polls at most 50 times, 100 ms apart, for about 5 seconds. It returns the port whether
        // or not a listener has appeared by then.
        for (var i = 0; i < 50 && !IPGlobalPropertiesListen(port); i++) Thread.Sleep(100);
        return (server, port);
    }

    /// <summary>
    /// Looks at every active TCP listener on the machine and compares only the port, not the
    /// address.
    /// </summary>
    private static bool IPGlobalPropertiesListen(int port) =>
        System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);

    [Fact]
    public void PortsFindsAListenerByNumberAndByProcessName()
    {
        var (server, port) = StartServer();
        try
        {
            var byNumber = Show.Run("ports", port.ToString());
            // The row holds the port, TCP and Open, with the process name "python" somewhere later
            // on the same line.
            Assert.Matches($@"│ {port} +│ TCP +│ Open .*python", byNumber);
            // Only the one server listens on this port, so the summary counts 1 TCP and 0 UDP.
            Assert.Contains("1 open ports (1 TCP, 0 UDP).", byNumber);
            Assert.Contains(port.ToString(), Show.Run("ports", "python"));
            Assert.Contains(port.ToString(), Show.Run("ports"));
        }
        finally { server.Kill(); }
        // Waiting for the killed server to exit makes sure the port has closed before it is
        // checked again.
        server.WaitForExit();
        Assert.Contains($"Port {port} is closed", Show.Run("ports", port.ToString()));
    }

    [Fact]
    public void AppsFindsARunningProgramByWildcardOrRegex()
    {
        // A four-letter name, so the narrow App column holds it on one line.
        using var tail = Process.Start("tail", "-f /dev/null");
        try
        {
            // The wildcard "?" stands for one character. The row has an empty second cell, then a
            // PID, then a memory size in KB or MB.
            Assert.Matches(@"│ tail +│ +│ \d+ +│ [\d.]+ [KM]B ", Show.Run("apps", "ta?l"));
            Assert.Matches(@"│ tail +│", Show.Run(["apps", "^tai+l$", "-r"], Path.GetTempPath()));
            // With -r, an unbalanced "(" cannot be compiled as a regular expression and is
            // reported.
            Assert.Contains("That is not a valid regular expression:", Show.Run(["apps", "(", "-r"], Path.GetTempPath()));
        }
        finally { tail.Kill(); }
    }

    [Fact]
    public void ServicesListsTheUnitsSystemctlReportsWithTheirProcesses()
    {
        using var shared = Process.Start("sleep", "30");
        var folder = Show.Folder();
        var units = Path.Combine(folder, "units.txt");
        // Each line reads name|description|PID|state, judging by the assertions below. The two sql
        // units name the same live PID, and the other two name PIDs the test expects to be unused.
        System.IO.File.WriteAllLines(units, [
            $"sqla|SQLa|{shared.Id}|enabled-runtime",
            $"sqlb|SQLb|{shared.Id}|disabled",
            "gone|Gone|999999|static",
            "dead|Dead|999998|enabled"]);
        var environment = new Dictionary<string, string>
        {
            ["PATH"] = Path.Combine(Show.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["SYSTEMCTL_UNITS"] = units,
        };
        try
        {
            var all = Show.Run(["services"], folder, "", environment);
            // The description comes before the unit name. A star follows the shared PID, and
            // "enabled-runtime" shows as Auto.
            Assert.Matches($@"│ SQLa +│ sqla +│ {shared.Id}\* +│ [\d.]+ [KM]B .*│ Auto +│", all);
            Assert.Matches($@"│ SQLb +│ sqlb +│ {shared.Id}\* .*│ Disabled │", all);
            // A unit whose PID has no process gets dashes in every process column, but it keeps
            // its state, shown as Static.
            Assert.Matches(@"│ 999999 +│ - +│ - +│ - +│ - +│ - +│ Static +│", all);
            // The count includes all four units, even the two whose PIDs have no process.
            Assert.Contains("4 running services", all);
            var filtered = Show.Run(["services", "sql"], folder, "", environment);
            // "sql" matches both sqla and sqlb but neither gone nor dead.
            Assert.Contains("2 running services", filtered);
            // The regex "^Gone" matches the description of one unit, so the summary uses the
            // singular "service".
            Assert.Contains("1 running service,", Show.Run(["services", "^Gone", "-r"], folder, "", environment));
        }
        finally { shared.Kill(); }
    }

    [Fact]
    public void IpPingsTheServersThatTheSettingNames()
    {
        var output = Show.Run(["ip"], Path.GetTempPath(), "", new() { ["SHOW_DNS_SERVERS"] = "127.0.0.1,127.0.0.2" });
        Assert.Matches(@"127\.0\.0\.1 +OK +\d+ ms", output);
        Assert.Matches(@"127\.0\.0\.2 +OK +\d+ ms", output);
        Assert.DoesNotContain("8.8.8.8", output);
        // The interface table includes the loopback interface "lo".
        Assert.Matches(@"│ lo +│", output);
    }
}

// net connects to port 80 of the address it is given, so these two take turns with that port.
public class NetTests
{
    [Fact]
    public void NetListsTheListenersWhenTheAddressAnswers()
    {
        // The connection that net makes to port 80 reaches this listener and is listed as
        // Established.
        var listener = new TcpListener(IPAddress.Loopback, 80);
        listener.Start();
        try
        {
            var output = Show.Run("net", "127.0.0.1");
            Assert.Contains("TCP 127.0.0.1:80", output);
            Assert.Contains("Established", output);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void NetStillListsWhenTheAddressRefuses()
    {
        // This test opens nothing on port 80, so net's connection has nothing to reach there. The
        // listener on the system-chosen port must still be listed.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var output = Show.Run("net", "127.0.0.1");
            Assert.Contains($"TCP 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", output);
            Assert.DoesNotContain("Error retrieving open ports:", output);
        }
        finally { listener.Stop(); }
    }
}
