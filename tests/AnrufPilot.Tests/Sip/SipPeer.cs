/*
 * Plays the phone system for the SIP tests. A background task reads every SIP datagram, keeps its
 * first line for timeout messages and queues the full text; Next takes messages from that queue in
 * order. Requests and replies always go to the Program endpoint. Connect sends an INVITE whose SDP
 * names the Caller leg, acknowledges the program's 200 OK and points Caller's audio at the port
 * from the answer. RtpLeg keeps its own sequence and timestamp counters for sending, and stores
 * each received payload for Count and Heard.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace AnrufPilot.Tests.Sip;

// The phone system for the SIP tests, on 127.0.0.1: SIP as plain text over one UDP socket, RTP on two legs
// (the caller and a transfer target) with RFC 4733 key events and in-band tones.
internal sealed class SipPeer : IDisposable
{
    private readonly UdpClient sip = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly Channel<string> inbox = Channel.CreateUnbounded<string>();
    private readonly List<string> seen = [];
    public readonly RtpLeg Caller = new(), Target = new();
    /// <summary>
    /// Port chosen once at construction; Send and the request line of Request both use it.
    /// </summary>
    public readonly IPEndPoint Program = new(IPAddress.Loopback, FreePort());
    public int Port => ((IPEndPoint)sip.Client.LocalEndPoint!).Port;

    public SipPeer() => Task.Run(async () =>
    {
        // Only the first line is kept, so the timeout message lists start lines. Closing the
        // socket in Dispose makes ReceiveAsync throw, which ends the loop silently.
        try { while (true) { var text = Encoding.UTF8.GetString((await sip.ReceiveAsync()).Buffer); lock (seen) seen.Add(text.Split('\r')[0]); inbox.Writer.TryWrite(text); } }
        catch (Exception) { }
    });

    public static int FreePort() { using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); return ((IPEndPoint)u.Client.LocalEndPoint!).Port; }
    /// <summary>
    /// Gives the value of the first header line with that name, in any case, without a trailing CR;
    /// for example "To: &lt;sip:100@h&gt;;tag=x" yields "&lt;sip:100@h&gt;;tag=x". If the header is
    /// missing, it gives an empty string.
    /// </summary>
    public static string H(string message, string name) =>
        Regex.Match(message, "^" + name + ":[ \\t]*(.*?)\\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;

    /// <summary>The next message that starts with the text (and contains the other); the ones before it are passed over.</summary>
    public async Task<string> Next(string start, string contains = "", int seconds = 10)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // Messages that do not match are consumed, so a later Next cannot see them. The default
        // empty contains matches any message.
        try { while (true) { var m = await inbox.Reader.ReadAsync(timeout.Token); if (m.StartsWith(start, StringComparison.Ordinal) && m.Contains(contains)) return m; } }
        catch (OperationCanceledException) { lock (seen) throw new TimeoutException($"Kein '{start}'; gesehen: {string.Join(" | ", seen)}"); }
    }

    public void Send(string text) { var b = Encoding.UTF8.GetBytes(text); sip.Send(b, b.Length, Program); }

    public void Reply(string request, int code, string reason, string extra = "", string body = "")
    {
        // Every Via line of the request is copied in order, with its line end, into the response.
        var vias = string.Concat(Regex.Matches(request, "^Via:.*\\n", RegexOptions.Multiline).Cast<Match>().Select(m => m.Value));
        // A To tag of "peer" is added only when the request has none, so replies within a dialog
        // keep the existing tag.
        var to = H(request, "To") + (H(request, "To").Contains("tag=") ? "" : ";tag=peer");
        Send($"SIP/2.0 {code} {reason}\r\n{vias}From: {H(request, "From")}\r\nTo: {to}\r\nCall-ID: {H(request, "Call-ID")}\r\nCSeq: {H(request, "CSeq")}\r\n{extra}Content-Length: {body.Length}\r\n\r\n{body}");
    }

    public static string Sdp(int port) =>
        $"v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio {port} RTP/AVP 0 101\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:101 telephone-event/8000\r\n";
    public static int MediaPort(string message) => int.Parse(Regex.Match(message, "m=audio (\\d+)").Groups[1].Value);

    /// <summary>
    /// Opens a dialog with CSeq 1 and no To tag.
    /// </summary>
    public void Invite(string callId, string caller = "0301111") => Send(Request("INVITE", callId, null, 1, $"Contact: <sip:{caller}@127.0.0.1:{Port}>\r\nContent-Type: application/sdp\r\n", Sdp(Caller.Port), caller));

    /// <summary>Calls the program and acknowledges its 200 OK; returns the program's tag. Audio then goes to its SDP port.</summary>
    public async Task<string> Connect(string callId)
    {
        Invite(callId);
        var ok = await Next("SIP/2.0 200");
        var tag = Regex.Match(H(ok, "To"), "tag=([^;>]+)").Groups[1].Value;
        // The ACK reuses CSeq 1 of the INVITE and carries the program's tag from the 200 OK.
        Send(Request("ACK", callId, tag, 1));
        Caller.To = new IPEndPoint(IPAddress.Loopback, MediaPort(ok));
        return tag;
    }

    /// <summary>
    /// The From tag is built from the first six characters of callId, so a shorter callId throws.
    /// Each request gets a fresh branch.
    /// </summary>
    public string Request(string method, string callId, string? toTag, int cseq, string extra = "", string body = "", string caller = "0301111") =>
        $"{method} sip:100@127.0.0.1:{Program.Port} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{Port};branch=z9hG4bK{Guid.NewGuid():N}\r\nMax-Forwards: 70\r\n" +
        $"From: <sip:{caller}@127.0.0.1:{Port}>;tag=a{callId.Substring(0, 6)}\r\nTo: <sip:100@127.0.0.1:{Program.Port}>{(toTag is null ? "" : ";tag=" + toTag)}\r\n" +
        $"Call-ID: {callId}\r\nCSeq: {cseq} {method}\r\n{extra}Content-Length: {body.Length}\r\n\r\n{body}";

    public void Dispose() { sip.Close(); Caller.Dispose(); Target.Dispose(); }
}

internal sealed class RtpLeg : IDisposable
{
    private readonly UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly List<byte[]> received = [];
    private ushort sequence; private uint timestamp;
    public IPEndPoint? To;
    public int Port => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

    public RtpLeg() => Task.Run(async () =>
    {
        // Keeps the bytes after the fixed 12-byte RTP header.
        try { while (true) { var packet = (await udp.ReceiveAsync()).Buffer; lock (received) received.Add(packet.Skip(12).ToArray()); } }
        catch (Exception) { }
    });

    /// <summary>Packets whose payload is all one byte value (the test announcements are filled that way).</summary>
    public int Count(byte value) { lock (received) return received.Count(p => p.Length == 160 && p.All(b => b == value)); }

    /// <summary>Waits until a packet of the first value has been followed by one of the second.</summary>
    public async Task Heard(byte value, byte? then = null, int seconds = 10)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(20))
            lock (received)
            {
                int at = received.FindIndex(p => p.Length == 160 && p.All(b => b == value));
                // Then is searched from the found packet on, so when value equals then one packet
                // is enough. The check is repeated every 20 ms.
                if (at >= 0 && (then is null || received.Skip(at).Any(p => p.Length == 160 && p.All(b => b == then)))) return;
            }
        throw new TimeoutException($"Kein RTP mit {value:X2}/{then:X2}; {received.Count} Pakete");
    }

    public void Send(byte[] payload, int type = 0, bool marker = false)
    {
        var p = new byte[12 + payload.Length];
        // 0x80 is RTP version 2 with no padding, extension or CSRC. The sequence number is written
        // big-endian and wraps after 65535.
        p[0] = 0x80; p[1] = (byte)((marker ? 0x80 : 0) | type); p[2] = (byte)(sequence >> 8); p[3] = (byte)sequence++;
        // Timestamp goes into bytes 4 to 7 and a fixed SSRC into bytes 8 to 11, both big-endian.
        for (int i = 0; i < 4; i++) { p[4 + i] = (byte)(timestamp >> (24 - 8 * i)); p[8 + i] = (byte)(0x5EED0000 >> (24 - 8 * i)); }
        payload.CopyTo(p, 12);
        udp.Send(p, p.Length, To);
    }

    /// <summary>One key press as RFC 4733 sends it: six packets of one event, the last three marked as its end.</summary>
    public async Task Key(int digit)
    {
        // Each packet carries the digit, then the end bit (0x80, from the fourth packet on) with
        // volume 10, then a duration of 160, 320, 480, 640, 640 and 640. All six share one
        // timestamp, which then moves on by 800.
        for (int k = 0; k < 6; k++) { Send([(byte)digit, (byte)((k >= 3 ? 0x80 : 0) | 10), 0, (byte)(160 * Math.Min(k + 1, 4))], 101, k == 0); await Task.Delay(20); }
        timestamp += 800;
    }

    /// <summary>Sends µ-law audio in 20 ms packets.</summary>
    public async Task Audio(byte[] pcmu)
    {
        // A remainder shorter than 160 bytes is not sent; 500 bytes give three packets. Each
        // packet moves the timestamp by 160, which is 20 ms at 8 kHz.
        for (int i = 0; i + 160 <= pcmu.Length; i += 160) { Send(pcmu.Skip(i).Take(160).ToArray()); timestamp += 160; await Task.Delay(20); }
    }

    public void Dispose() => udp.Close();
}
