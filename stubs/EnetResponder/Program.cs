// Stand-in for the car's ENET identification: answers each HSFZ vehicle identification request on
// UDP 6811 for the ZGW (diagnostic address 0x10) and, when given, the NBT Evo head unit (0x63), each
// from its own address. Usage: EnetResponder VIN ZGW-ADDRESS [HEAD-UNIT-ADDRESS]
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

var units = args.Skip(1).Zip(new[] { 0x10, 0x63 }, (address, diagnosticAddress) =>
{
    var ip = IPAddress.Parse(address);
    var payload = Encoding.ASCII.GetBytes(
        $"DIAGADR{diagnosticAddress:X2}BMWMAC{Convert.ToHexString([0x02, 0x00, .. ip.GetAddressBytes()])}BMWVIN{args[0]}");
    var answer = new byte[6 + payload.Length];
    BinaryPrimitives.WriteUInt32BigEndian(answer, (uint)payload.Length);
    BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(4), 0x0011);
    payload.CopyTo(answer, 6);
    return (socket: Bind(ip), answer);
}).ToList();

var listener = Bind(IPAddress.Any);
var request = new byte[64];
EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
Console.WriteLine($"Answering for VIN {args[0]} from {string.Join(", ", args.Skip(1))}");
while (true)
{
    var length = listener.ReceiveFrom(request, ref sender);
    if (length != 6 || BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(4)) != 0x0011) continue;
    Console.WriteLine($"Identification request from {sender}");
    foreach (var (socket, answer) in units) socket.SendTo(answer, sender);
}

// Address reuse lets a second car be started beside this one; each gets every broadcast.
static Socket Bind(IPAddress address)
{
    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    socket.Bind(new IPEndPoint(address, 6811));
    return socket;
}
