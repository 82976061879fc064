// Stand-in for the SIPSorcery library (not served here): SIP transport over UDP, only the members AnrufPilot calls.
using System.Net;

namespace SIPSorcery.SIP;

public sealed class SIPEndPoint
{
    public IPAddress Address { get; }
    public int Port { get; }
    public SIPEndPoint(IPEndPoint ep) { Address = ep.Address; Port = ep.Port; }
    public IPEndPoint GetIPEndPoint() => new(Address, Port);
    public override string ToString() => Address + ":" + Port;
}

public abstract class SIPChannel { }

public sealed class SIPUDPChannel : SIPChannel
{
    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode = false) => throw new NotImplementedException();
}

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

public sealed class SIPTransport
{
    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;
    public void AddSIPChannel(SIPChannel channel) => throw new NotImplementedException();
    public Task SendResponseAsync(SIPResponse response, bool waitForDns = false) => throw new NotImplementedException();
    public void Shutdown() => throw new NotImplementedException();
}
