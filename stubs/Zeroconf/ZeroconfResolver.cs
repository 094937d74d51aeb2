/*
 * Stand-in for the Zeroconf package's resolver: ResolveAsync asks for the instances of a service
 * type with a multicast DNS PTR query on every IPv4 adapter and gathers, for two seconds, the
 * hosts that answer (name, address and the services they announce).
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Makaretu.Dns;

namespace Zeroconf;

/// <summary>
/// Stands in for the Zeroconf resolver. ResolveAsync sends one PTR query per IPv4 adapter that is
/// up, supports multicast and is not loopback, then collects answer and additional records for two
/// seconds on port 5353. Each distinct instance named in a matching PTR record becomes one host:
/// the first label of the instance name is its DisplayName, the address comes from its SRV target's
/// A record (empty when either is missing), and Services holds only the protocol asked for.
/// </summary>
public interface IZeroconfHost
{
    string DisplayName { get; }
    string IPAddress { get; }
    IReadOnlyList<string> Services { get; }
}

internal sealed record ZeroconfHost(string DisplayName, string IPAddress, IReadOnlyList<string> Services) : IZeroconfHost;

public static class ZeroconfResolver
{
    private static readonly IPEndPoint Group = new(System.Net.IPAddress.Parse("224.0.0.251"), 5353);

    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol)
    {
        var query = new Message();
        query.Questions.Add(new Question { Name = protocol, Class = DnsClass.IN, Type = DnsType.PTR });
        var bytes = query.ToByteArray();

        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(System.Net.IPAddress.Any, Group.Port));
        foreach (var address in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up && n.SupportsMulticast && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                     .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                     .Select(a => a.Address)
                     .Where(a => a.AddressFamily == AddressFamily.InterNetwork))
        {
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group.Address, address));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
            await socket.SendToAsync(bytes, Group);
        }

        var records = new List<ResourceRecord>();
        using var scan = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var buffer = new byte[9000];
        try
        {
            while (true)
            {
                var received = await socket.ReceiveFromAsync(buffer, new IPEndPoint(System.Net.IPAddress.Any, 0), scan.Token);
                var message = new Message();
                try
                {
                    message.Read(buffer, 0, received.ReceivedBytes);
                }
                catch (Exception)
                {
                    continue;
                }
                if (message.IsResponse)
                    records.AddRange(message.Answers.Concat(message.AdditionalRecords));
            }
        }
        catch (OperationCanceledException)
        {
        }

        var hosts = new List<IZeroconfHost>();
        foreach (var instance in records.OfType<PTRRecord>().Where(p => p.Name == protocol).Select(p => p.DomainName).Distinct())
        {
            var target = records.OfType<SRVRecord>().FirstOrDefault(s => s.Name == instance)?.Target;
            var address = records.OfType<ARecord>().FirstOrDefault(a => a.Name == target)?.Address;
            hosts.Add(new ZeroconfHost(instance.Labels[0], address?.ToString() ?? "", [protocol]));
        }
        return hosts;
    }
}
