/*
 * containers against the Docker Engine stand-in in stubs/, started on a free port of 127.0.0.1,
 * and against an address where no engine answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace show.Tests;

public class ContainerTests
{
    // One running container with a published port and a mount, two that have exited.
    private const string Containers = """
        [
          {"Id": "a1b2c3d4e5f6a7b8c9d0", "Names": ["/web-1"], "Image": "nginx:1.27", "State": "running", "Status": "Up 2 hours",
           "Ports": [{"IP": "0.0.0.0", "PrivatePort": 80, "PublicPort": 8080, "Type": "tcp"}],
           "Mounts": [{"Type": "volume", "Name": "html", "Destination": "/usr/share/nginx/html"}]},
          {"Id": "0f1e2d3c4b5a69788796", "Names": ["/lite"], "Image": "postgres:17", "State": "exited", "Status": "Exited (0)", "Ports": [], "Mounts": []},
          {"Id": "99887766554433221100", "Names": ["/job"], "Image": "python:3.12", "State": "exited", "Status": "Exited (1)", "Ports": [], "Mounts": []}
        ]
        """;

    /// <summary>
    /// Binding to port 0 lets the system pick an unused loopback port; the listener is stopped at
    /// once, so the number can be handed to another process that listens on it, or used as an
    /// address where nothing answers.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void ContainersListsEveryContainerOrThoseTheFilterMatches()
    {
        var folder = Show.Folder();
        System.IO.File.WriteAllText(Path.Combine(folder, "containers.json"), Containers);
        var port = FreePort();
        // The engine script is given the chosen port and the path of containers.json, the file
        // just written from Containers.
        using var engine = Process.Start("python3", [Path.Combine(Show.Root, "stubs", "docker-engine.py"), port.ToString(), Path.Combine(folder, "containers.json")]);
        try
        {
            var docker = new Dictionary<string, string> { ["DOCKER_HOST"] = $"tcp://127.0.0.1:{port}" };
            var all = "";
            // The engine process may not be listening yet when containers first runs, so the
            // command is retried up to 50 times, 100 ms apart, about 5 seconds in all, until the
            // summary for all three containers appears.
            for (var i = 0; i < 50 && !all.Contains("3 containers"); i++, Thread.Sleep(100))
                all = Show.Run(["containers"], folder, "", docker);
            // 80 columns wrap the longer cells, such as the port "0.0.0.0:8 / 080->80/t / cp".
            Assert.Matches(@"│ web-1 +│ nginx:1.27 +│ running +│ .*│ 0\.0\.0\.0:8 +│ 1 +│ a1b2c3d4e5f6 │", all);
            // The image "postgres:17" is wrapped after "postgres:1", an empty port list shows "-",
            // no mounts shows 0, and the ID is cut to its first 12 characters.
            Assert.Matches(@"│ lite +│ postgres:1 +│ exited +│ .*│ - +│ 0 +│ 0f1e2d3c4b5a │", all);
            // Only web-1 has State "running", so the summary counts 1 of the 3.
            Assert.Contains("3 containers, 1 running.", all);
            Assert.Contains("1 container, 1 running.", Show.Run(["containers", "web*"], folder, "", docker));
            // A filter with no wildcard is found anywhere, so "postgres" matches the image
            // "postgres:17" even though no name contains it.
            Assert.Contains("1 container, 0 running.", Show.Run(["containers", "postgres"], folder, "", docker));
            Assert.Contains("1 container, 0 running.", Show.Run(["containers", "9988*"], folder, "", docker));
            // A wildcard filter must cover the whole text, and no name, image or ID begins with
            // "eb", so "web-1" is not matched.
            Assert.Contains("No containers match 'eb*'.", Show.Run(["containers", "eb*"], folder, "", docker));
        }
        finally { engine.Kill(); }
    }

    [Fact]
    public void ContainersSaysDockerMustRunWhenNoEngineAnswers()
    {
        // The port was released by FreePort and nothing listens on it, so the connection fails.
        var output = Show.Run(["containers"], Path.GetTempPath(), "", new() { ["DOCKER_HOST"] = $"tcp://127.0.0.1:{FreePort()}" });
        Assert.Contains("Docker must be running", output);
        // "   at " begins the lines of an exception's stack trace; only the message about Docker
        // may be printed.
        Assert.DoesNotContain("   at ", output);
    }
}
