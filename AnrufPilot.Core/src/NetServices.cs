using System.Net;
using System.Net.Sockets;

namespace AnrufPilot.Core;

public static class NetServices
{
    /// <summary>
    /// The address SIP names in its Via header: the configured bind address, or else the local
    /// interface that routes to the SIP server (a connected UDP socket sends nothing). Loopback
    /// when the server cannot be resolved.
    /// </summary>
    public static IPEndPoint GetSipCallLocalEndpoint(SipSettings settings, int port)
    {
        if (IPAddress.TryParse(settings.BindAddress, out var bind) && !bind.Equals(IPAddress.Any)) return new IPEndPoint(bind, port);
        try
        {
            var server = SipServerAddress.Parse(settings.Server);
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(server.Host, server.Port);
            return new IPEndPoint(((IPEndPoint)probe.LocalEndPoint!).Address, port);
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException) { return new IPEndPoint(IPAddress.Loopback, port); }
    }
}
