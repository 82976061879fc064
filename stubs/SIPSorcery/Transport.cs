// Stand-in for the SIPSorcery library (not served here): SIP transport over UDP with client transactions
// (retransmission, response matching by Via branch), only the members AnrufPilot calls plus what the stand-in's
// user agents need.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.SIP;

/// <summary>
/// A UDP-only SIP transport. Each channel's reader thread hands datagrams to OnDatagram. A response
/// goes to the client transaction keyed by top Via branch plus CSeq method, and a late INVITE 2xx
/// goes to the dialog registered under its Call-ID. A request is first offered to its dialog, then
/// to the event. SendRequestAsync stores the transaction before the first send, and Shutdown
/// completes every pending transaction with null.
/// </summary>
public sealed class SIPEndPoint
{
    public IPAddress Address { get; }
    public int Port { get; }
    public SIPEndPoint(IPEndPoint ep) { Address = ep.Address; Port = ep.Port; }
    public IPEndPoint GetIPEndPoint() => new(Address, Port);
    public override string ToString() => Address + ":" + Port;
}

public abstract class SIPChannel
{
    internal abstract IPEndPoint ListeningEndPoint { get; }
    internal abstract void Start(Action<SIPChannel, byte[], IPEndPoint> received);
    internal abstract void Send(byte[] data, IPEndPoint destination);
    internal abstract void Close();
}

/// <summary>One UDP socket, bound at construction; a reader thread hands every datagram to the transport.</summary>
public sealed class SIPUDPChannel : SIPChannel
{
    private readonly Socket socket;
    private volatile bool closed;
    internal override IPEndPoint ListeningEndPoint { get; }

    /// <summary>
    /// useDualMode is ignored here, so an IPv6 socket never receives IPv4 traffic; SIPSorcery uses
    /// the flag to put an IPv6 socket in dual mode.
    /// </summary>
    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode = false)
    {
        socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        // Mono sets SO_REUSEADDR on every socket, so a second program on the same SIP port would silently share it.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
        socket.Bind(endPoint);
        ListeningEndPoint = (IPEndPoint)socket.LocalEndPoint!;
    }

    internal override void Start(Action<SIPChannel, byte[], IPEndPoint> received)
    {
        var thread = new Thread(() =>
        {
            var buffer = new byte[65535];
            while (!closed)
            {
                EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int n;
                try { n = socket.ReceiveFrom(buffer, ref from); }
                catch (SocketException) when (!closed) { continue; } // e.g. ICMP port unreachable on Windows
                catch { break; }
                try { received(this, buffer.Take(n).ToArray(), (IPEndPoint)from); } catch { }
            }
        }) { IsBackground = true, Name = "SIP UDP " + ListeningEndPoint };
        thread.Start();
    }

    internal override void Send(byte[] data, IPEndPoint destination) => socket.SendTo(data, destination);

    internal override void Close() { closed = true; socket.Close(); }
}

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

/// <summary>A request that belongs to a user agent's dialog (by Call-ID).</summary>
internal interface ISIPDialogHandler
{
    /// <summary>Returns false when the request is not the handler's business.</summary>
    bool OnRequest(SIPRequest request);
    /// <summary>A 2xx to an INVITE that arrived after its transaction ended (its ACK was lost).</summary>
    void OnLateInviteOk(SIPResponse response);
}

public sealed class SIPTransport
{
    private const int T1 = 500, T2 = 4000;
    private readonly List<SIPChannel> channels = [];
    private readonly ConcurrentDictionary<string, ClientTransaction> transactions = new();
    private readonly ConcurrentDictionary<string, ISIPDialogHandler> dialogs = new();
    private volatile bool shutdown;

    /// <summary>Every request that no dialog of a user agent claims.</summary>
    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;

    public void AddSIPChannel(SIPChannel channel)
    {
        lock (channels) channels.Add(channel);
        channel.Start(OnDatagram);
    }

    public Task SendResponseAsync(SIPResponse response, bool waitForDns = false)
    {
        var destination = response.RemoteSIPEndPoint?.GetIPEndPoint() ?? ViaDestination(response.Header.Vias.TopViaHeader);
        if (destination is not null) Send(response, destination);
        return Task.CompletedTask;
    }

    public void Shutdown()
    {
        shutdown = true;
        lock (channels) { foreach (var c in channels) c.Close(); channels.Clear(); }
        foreach (var t in transactions.Values) t.Result.TrySetResult(null);
        transactions.Clear();
        dialogs.Clear();
    }

    internal void AddDialog(string callId, ISIPDialogHandler handler) => dialogs[callId] = handler;
    internal void RemoveDialog(string callId, ISIPDialogHandler handler) =>
        ((ICollection<KeyValuePair<string, ISIPDialogHandler>>)dialogs).Remove(new(callId, handler));

    /// <summary>The address and port to name in Via and Contact for messages to the destination.</summary>
    internal IPEndPoint LocalEndPointFor(IPEndPoint destination)
    {
        SIPChannel channel;
        lock (channels) channel = channels.FirstOrDefault() ?? throw new InvalidOperationException("Kein SIP-Kanal.");
        var local = channel.ListeningEndPoint;
        return local.Address.Equals(IPAddress.Any) || local.Address.Equals(IPAddress.IPv6Any)
            ? new IPEndPoint(LocalAddressFor(destination.Address), local.Port) : local;
    }

    /// <summary>The local address the system routes to the destination from (for a socket bound to any).</summary>
    internal static IPAddress LocalAddressFor(IPAddress destination)
    {
        try
        {
            using var probe = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(destination, 9);
            return ((IPEndPoint)probe.LocalEndPoint!).Address;
        }
        catch { return IPAddress.Loopback; }
    }

    internal static (string Host, int Port) SplitHostPort(string hostPort)
    {
        var s = hostPort.Trim();
        if (s.StartsWith("["))
        {
            int close = s.IndexOf(']');
            var host = s[1..close];
            return (host, close + 2 < s.Length && int.TryParse(s[(close + 2)..], out var p6) ? p6 : 5060);
        }
        int colon = s.LastIndexOf(':');
        return colon > 0 && s.IndexOf(':') == colon && int.TryParse(s[(colon + 1)..], out var p) ? (s[..colon], p) : (s, 5060);
    }

    /// <summary>Resolves "host[:port]" (a leading "sip:" and trailing parameters are ignored).</summary>
    internal static IPEndPoint Resolve(string server)
    {
        var s = server.Trim();
        if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
        int cut = s.IndexOfAny([';', '/']);
        if (cut >= 0) s = s[..cut];
        int at = s.LastIndexOf('@');
        if (at >= 0) s = s[(at + 1)..];
        var (host, port) = SplitHostPort(s);
        var address = IPAddress.TryParse(host, out var ip) ? ip
            : Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).First();
        return new IPEndPoint(address, port);
    }

    private static IPEndPoint? ViaDestination(SIPViaHeader? via)
    {
        if (via is null) return null;
        var (host, port) = SplitHostPort(via.Host);
        var received = HeaderParams.Get(via.Params, "received");
        var rport = HeaderParams.Get(via.Params, "rport");
        try { return new IPEndPoint(IPAddress.Parse(received ?? host), int.TryParse(rport, out var r) ? r : port); }
        catch { return null; }
    }

    internal bool Send(SIPMessage message, IPEndPoint destination)
    {
        if (shutdown) return false;
        SIPChannel? channel;
        lock (channels) channel = channels.FirstOrDefault(c => c.ListeningEndPoint.AddressFamily == destination.AddressFamily) ?? channels.FirstOrDefault();
        if (channel is null) return false;
        try { channel.Send(Encoding.UTF8.GetBytes(message.ToString()), destination); return true; }
        catch (Exception) { return false; }
    }

    private void OnDatagram(SIPChannel channel, byte[] data, IPEndPoint from)
    {
        var text = Encoding.UTF8.GetString(data);
        if (text.Trim().Length == 0) return; // keep-alive
        var local = new SIPEndPoint(channel.ListeningEndPoint);
        var remote = new SIPEndPoint(from);
        if (text.StartsWith("SIP/2.0 ", StringComparison.Ordinal))
        {
            SIPResponse response;
            try { response = SIPResponse.ParseSIPResponse(text); } catch { return; }
            response.RemoteSIPEndPoint = remote; response.LocalSIPEndPoint = local;
            if (transactions.TryGetValue(Key(response.Header.Vias.TopViaHeader?.Branch, response.Header.CSeqMethod), out var tx)) tx.OnResponse(response);
            else if (response.Header.CSeqMethod == SIPMethodsEnum.INVITE && (int)response.Status is >= 200 and < 300 &&
                dialogs.TryGetValue(response.Header.CallId, out var late)) late.OnLateInviteOk(response);
            return;
        }
        SIPRequest request;
        try { request = SIPRequest.ParseSIPRequest(text); } catch { return; }
        request.RemoteSIPEndPoint = remote; request.LocalSIPEndPoint = local;
        // Unlike SIPSorcery, whose user agents subscribe to SIPTransportRequestReceived
        // themselves, here the event never sees a request claimed by a registered dialog, any ACK,
        // or an unclaimed CANCEL or To-tagged request; the last two are answered 481 here.
        if (dialogs.TryGetValue(request.Header.CallId, out var dialog) && dialog.OnRequest(request)) return;
        if (request.Method == SIPMethodsEnum.ACK) return;
        if (request.Method == SIPMethodsEnum.CANCEL || request.Header.To.ToTag is not null)
        {
            // In-dialog request or CANCEL for a dialog or transaction that is not (or no longer) here.
            Send(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null), from);
            return;
        }
        var handlers = SIPTransportRequestReceived;
        if (handlers is null) return;
        foreach (SIPTransportRequestAsyncDelegate handler in handlers.GetInvocationList())
        {
            try { handler(local, remote, request).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted); }
            catch { }
        }
    }

    private static string Key(string? branch, SIPMethodsEnum method) => branch + " " + method;

    /// <summary>
    /// Sends a request as a client transaction: retransmits (T1 doubling; an INVITE stops on a provisional
    /// response), returns the final response or null after timeoutMs. Non-2xx finals to an INVITE are ACKed here.
    /// </summary>
    internal async Task<SIPResponse?> SendRequestAsync(SIPRequest request, IPEndPoint destination, int timeoutMs,
        Action<SIPResponse>? provisional = null, CancellationToken ct = default)
    {
        var key = Key(request.Header.Vias.TopViaHeader?.Branch, request.Method);
        var tx = new ClientTransaction(this, request, destination, provisional);
        transactions[key] = tx;
        try
        {
            if (!Send(request, destination)) return null;
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _ = Task.Run(async () =>
            {
                int interval = T1;
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(interval, stop.Token).ConfigureAwait(false);
                    if (tx.Result.Task.IsCompleted) return;
                    if (request.Method == SIPMethodsEnum.INVITE && tx.Provisional) continue;
                    Send(request, destination);
                    interval = request.Method == SIPMethodsEnum.INVITE ? interval * 2 : Math.Min(interval * 2, T2);
                }
            }, stop.Token).ContinueWith(_ => { });
            var done = await Task.WhenAny(tx.Result.Task, Task.Delay(timeoutMs, stop.Token)).ConfigureAwait(false);
            stop.Cancel();
            ct.ThrowIfCancellationRequested();
            return done == tx.Result.Task ? tx.Result.Task.Result : null;
        }
        finally
        {
            // An INVITE transaction stays a little to ACK retransmitted final responses.
            if (request.Method == SIPMethodsEnum.INVITE)
                _ = Task.Delay(T1 * 64).ContinueWith(_ => ((ICollection<KeyValuePair<string, ClientTransaction>>)transactions).Remove(new(key, tx)));
            else ((ICollection<KeyValuePair<string, ClientTransaction>>)transactions).Remove(new(key, tx));
        }
    }

    private sealed class ClientTransaction(SIPTransport transport, SIPRequest request, IPEndPoint destination, Action<SIPResponse>? provisional)
    {
        public readonly TaskCompletionSource<SIPResponse?> Result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile bool Provisional;

        public void OnResponse(SIPResponse response)
        {
            int code = (int)response.Status;
            if (code < 200)
            {
                if (!Result.Task.IsCompleted) { Provisional = true; provisional?.Invoke(response); }
                return;
            }
            if (request.Method == SIPMethodsEnum.INVITE)
            {
                if (code >= 300) transport.Send(NonOkAck(response), destination);
                else if (Result.Task.IsCompleted && transport.dialogs.TryGetValue(response.Header.CallId, out var dialog)) dialog.OnLateInviteOk(response);
            }
            Result.TrySetResult(response);
        }

        // RFC 3261 17.1.1.3: the ACK of a non-2xx final response reuses the INVITE's branch and takes the response's To.
        private SIPRequest NonOkAck(SIPResponse response)
        {
            var ack = new SIPRequest(SIPMethodsEnum.ACK, request.URI) { Header = request.Header.Copy() };
            ack.Header.Vias.Via.RemoveRange(1, ack.Header.Vias.Via.Count - 1);
            ack.Header.To = response.Header.To.CopyTo<SIPToHeader>();
            ack.Header.CSeqMethod = SIPMethodsEnum.ACK;
            ack.Header.Other.Add(new("Max-Forwards", "70"));
            return ack;
        }
    }
}
