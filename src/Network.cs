/*
 * Gathers network status for the ip command: the machine's IPv4 address, ping results for four
 * public DNS servers, and the interfaces that are up. DisplayLocalIPAddress calls these three in
 * that order and passes each result to Formatter to be rendered. GetOpenPorts separately prints
 * listening TCP and UDP endpoints and active TCP connections as plain text.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace show;

public class Network
{
    /// <summary>
    /// Returns the first IPv4 address of the first up interface that has an IPv4 gateway other than
    /// 0.0.0.0. The gateway test skips adapters with no route out, such as loopback. If no
    /// interface qualifies, it falls back to the first IPv4 address the host name resolves to. If
    /// there is none either, it throws.
    /// </summary>
    public string GetLocalIPAddress()
    {
        foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Find interfaces that are up
            if (netInterface.OperationalStatus == OperationalStatus.Up)
            {
                IPInterfaceProperties ipProps = netInterface.GetIPProperties();

                // Check if this interface has a gateway (indicates an active adapter)
                if (ipProps.GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                {
                    // Return the first valid IPv4 address
                    UnicastIPAddressInformation? addr = ipProps.UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    // An interface that has a gateway but no IPv4 unicast address is passed over,
                    // and the loop moves on to the next interface.
                    if (addr != null)
                    {
                        return addr.Address.ToString();
                    }
                }
            }
        }

        // Fallback: Get from DNS resolution if no gateway-active adapter found
        IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
        foreach (IPAddress addr in addresses)
        {
            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                return addr.ToString();
            }
        }

        // This exception reaches DisplayLocalIPAddress, whose catch prints its message.
        throw new Exception("No network adapters with an IPv4 address in the system!");
    }


    public void DisplayLocalIPAddress()
    {
        // One try covers all three steps, so a failure in the address lookup also stops the ping
        // and interface output.
        try
        {
            Spectre.Console.AnsiConsole.Write(Formatter.FormatIPAddress(GetLocalIPAddress()));
            Spectre.Console.AnsiConsole.Write(Formatter.FormatLocalPingResults(PingCommonDNSServers()));
            Spectre.Console.AnsiConsole.Write(Formatter.FormatEthernetInterfaces(GetEthernetInterfaces()));
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error retrieving local IP address: " + ex.Message);
        }
    }

    /// <summary>
    /// Pings each server once, one after another, with a one-second timeout each. An offline
    /// machine can therefore wait about four seconds here. Each tuple is (host, reached, round-trip
    /// milliseconds).
    /// </summary>
    public List<(string, bool, long)> PingCommonDNSServers()
    {
        // SHOW_DNS_SERVERS="127.0.0.1,127.0.0.2" pings those two hosts instead of the four servers.
        string[] hosts = Environment.GetEnvironmentVariable("SHOW_DNS_SERVERS")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? ["8.8.8.8", "8.8.4.4", "1.1.1.1", "1.0.0.1"];
        List<(string, bool, long)> results = new List<(string, bool, long)>();
        using (Ping ping = new Ping())
        {
            foreach (string host in hosts)
            {
                // Send a ping and wait 1 second for a response
                PingReply reply = ping.Send(host, 1000);

                if (reply.Status == IPStatus.Success)
                {
                    results.Add((host, reply.Status == IPStatus.Success, reply.RoundtripTime));
                }
                else
                {
                    // A failure is also printed at once with its status, before the formatted
                    // results appear.
                    Console.WriteLine($"Failed: {reply.Status}");
                    results.Add((host, false, reply.RoundtripTime));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Keeps every interface whose status is Up, including loopback or virtual ones. No adapter
    /// type is checked.
    /// </summary>
    public List<NetworkInterface> GetEthernetInterfaces()
    {
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

        List<NetworkInterface> activeInterfaces = new List<NetworkInterface>();

        foreach (NetworkInterface ni in interfaces)
        {
            if (ni.OperationalStatus == OperationalStatus.Up) // Only active interfaces
            {
                activeInterfaces.Add(ni);
            }
        }

        return activeInterfaces;
    }

    /// <summary>
    /// Prints the local TCP listeners and then the UDP listeners, each sorted by port number,
    /// followed by the active TCP connections with their state. Any exception is caught and its
    /// message printed.
    /// </summary>
    public static void GetOpenPorts(string ip)
    {
        try
        {
            using (TcpClient scanner = new TcpClient())
            {
                // Attempt to connect with a 500ms timeout. A refused or unreachable address ends the
                // attempt, not the listing: ContinueWith turns its failure into a finished task.
                scanner.ConnectAsync(ip, 80).ContinueWith(_ => { }).Wait(500);

                // List open local TCP ports
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                foreach (IPEndPoint ep in properties.GetActiveTcpListeners().OrderBy(e => e.Port))
                {
                    Console.WriteLine($"TCP {ep.Address}:{ep.Port}");
                }

                // List open local UDP ports
                foreach (IPEndPoint ep in properties.GetActiveUdpListeners().OrderBy(e => e.Port))
                {
                    Console.WriteLine($"UDP {ep.Address}:{ep.Port}");
                }

                // List active TCP connections (like 'netstat -an')
                foreach (TcpConnectionInformation conn in properties.GetActiveTcpConnections())
                {
                    Console.WriteLine($"{conn.LocalEndPoint} -> {conn.RemoteEndPoint}  {conn.State}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error retrieving open ports: " + ex.Message);
        }
    }
}
