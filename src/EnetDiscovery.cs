/*
 * Finds the car's gateways on the ENET link by broadcasting an HSFZ vehicle identification request
 * from local IPv4 addresses and reading the answers. GetWiredAdapters lists running, IPv4-capable
 * Ethernet adapters. FindAsync picks local addresses from those adapters and runs IdentifyAsync on
 * all of them at once. It then pairs each ZGW answer with an NBT Evo answer that has the same VIN
 * and came through the same local address. Each IdentifyAsync call owns its own UDP socket, and no
 * state is kept between calls.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Id56Features.Desktop;

/// <summary>A ZGW found on ENET, with the NBT Evo head unit that answered with the same VIN.</summary>
internal sealed record Gateway(string Vin, IPAddress Address, IPAddress? HeadUnitAddress, bool IsNbtEvo, string InterfaceName);

internal sealed record WiredAdapter(int Index, string Name, IReadOnlyList<IPAddress> Addresses);

internal sealed class EnetLinkUnavailableException : Exception;

/// <summary>HSFZ vehicle identification: a broadcast on UDP 6811 that every ECU with an ENET
/// address answers with its diagnostic address, MAC and VIN.</summary>
internal static class EnetDiscovery
{
    private const int Port = 6811, ZgwAddress = 0x10, NbtEvoAddress = 0x63;
    /// <summary>
    /// A six-byte HSFZ header whose first four bytes hold a big-endian payload length of zero and
    /// whose last two hold payload type 0x0011; IdentifyAsync accepts only answers that carry the
    /// same type.
    /// </summary>
    private static readonly byte[] Request = [0, 0, 0, 0, 0x00, 0x11];
    private static readonly Regex Answer = new("^DIAGADR([0-9A-F]{1,4})BMWMAC[0-9A-F]{12}BMWVIN([A-Z0-9]{17})$",
        RegexOptions.IgnoreCase);

    public static IReadOnlyList<WiredAdapter> GetWiredAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType
                is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
                or NetworkInterfaceType.GigabitEthernet && adapter.Supports(NetworkInterfaceComponent.IPv4))
            .Select(adapter =>
            {
                var properties = adapter.GetIPProperties();
                return new WiredAdapter(properties.GetIPv4Properties().Index, adapter.Name,
                    properties.UnicastAddresses.Select(unicast => unicast.Address)
                        .Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToList());
            })
            .ToList();

    /// <summary>Without an interface index, searches from the 169.254.x.x addresses of every wired
    /// adapter; with one, from that adapter's IPv4 addresses.</summary>
    public static async Task<IReadOnlyList<Gateway>> FindAsync(CancellationToken cancellationToken, int? interfaceIndex = null)
    {
        var locals = GetWiredAdapters()
            .Where(adapter => interfaceIndex is null || adapter.Index == interfaceIndex)
            .SelectMany(adapter => adapter.Addresses
                .Where(address => interfaceIndex is not null || address.ToString().StartsWith("169.254."))
                .Select(address => (adapter.Name, address)))
            .ToList();
        if (locals.Count == 0) throw new EnetLinkUnavailableException();

        var answers = await Task.WhenAll(locals.Select(local => IdentifyAsync(local.address, cancellationToken)));
        // WhenAll keeps the order of locals, so Zip pairs each answer list with the adapter whose
        // address sent the request.
        return locals.Zip(answers, (local, units) => (local.Name, units))
            .SelectMany(adapter => adapter.units
                .Where(unit => unit.DiagnosticAddress == ZgwAddress)
                .Select(zgw =>
                {
                    // When no NBT Evo answer matches, FirstOrDefault gives the default tuple,
                    // whose Address is null, so IsNbtEvo is false.
                    var head = adapter.units.FirstOrDefault(unit =>
                        unit.DiagnosticAddress == NbtEvoAddress && unit.Vin == zgw.Vin).Address;
                    return new Gateway(zgw.Vin, zgw.Address, head, head is not null, adapter.Name);
                }))
            .Distinct()
            .ToList();
    }

    private static async Task<List<(IPAddress Address, int DiagnosticAddress, string Vin)>> IdentifyAsync(
        IPAddress local, CancellationToken cancellationToken)
    {
        var units = new List<(IPAddress, int, string)>();
        using var client = new UdpClient(new IPEndPoint(local, 0)) { EnableBroadcast = true };
        await client.SendAsync(Request, Request.Length, new IPEndPoint(IPAddress.Broadcast, Port));
        // Cancelling ends this window at once; the pending receive ends when the client is disposed.
        var window = Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        while (true)
        {
            var receive = client.ReceiveAsync();
            if (await Task.WhenAny(receive, window) == window) break;
            var result = await receive;
            var answer = result.Buffer;
            // The length field must equal the payload size, so a 56-byte answer must declare 50;
            // shorter or mistyped datagrams are dropped and the loop keeps listening.
            if (answer.Length <= 6 || answer[4] != 0x00 || answer[5] != 0x11
                || IPAddress.NetworkToHostOrder(BitConverter.ToInt32(answer, 0)) != answer.Length - 6) continue;
            var match = Answer.Match(Encoding.ASCII.GetString(answer, 6, answer.Length - 6));
            // The diagnostic address is read as hex: DIAGADR10 gives 0x10 and DIAGADR63 gives
            // 0x63, the two values FindAsync looks for.
            if (match.Success)
                units.Add((result.RemoteEndPoint.Address, Convert.ToInt32(match.Groups[1].Value, 16), match.Groups[2].Value));
        }

        // A cancelled window ends the loop just as an expired one does, so this check throws
        // OperationCanceledException instead of returning the answers gathered so far.
        cancellationToken.ThrowIfCancellationRequested();
        return units;
    }
}
