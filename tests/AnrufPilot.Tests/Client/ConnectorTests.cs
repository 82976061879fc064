/*
 * Drives ConnectorEventStabilizer and LocalTapiBridge directly, with no hub involved. The
 * stabilizer tests feed Handle a ring, an end and sometimes a pick-up. The send delegate collects
 * what comes out in a BlockingCollection, and TryTake timeouts, measured against ReleaseDelayMs,
 * show whether an event was sent at once, held or dropped. The bridge tests start a
 * LocalTapiBridge on a port from FreePort and talk to it through Peer. Peer logs in with a HELLO
 * line in its constructor, so the first line read back is always the bridge's answer to that
 * login. FreePort and Peer are internal because HubClientTests reuses them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AnrufPilot.Core;
using AnrufPilot.CtiClient;
using Xunit;

namespace AnrufPilot.Tests.Client;

// The workstation side of the local TAPI connector: the stabilizer between hub events and the bridge, and the
// bridge's login.
public class ConnectorTests
{
    /// <summary>
    /// Builds a call event in which only the id, state and caller vary; the line key tapi:1 and all
    /// other fields are fixed, so the events of one test differ only where the test means them to.
    /// </summary>
    private static CtiCallEvent Call(string id, string state, string caller = "030123456")
        => new(id, "tapi:1", 1, "Zentrale", state, "Eingehend", caller, "21", DateTimeOffset.Now);

    [Fact]
    public void HeldEndOfRingingCallMergesWithReplacementId()
    {
        var sent = new BlockingCollection<CtiCallEvent>();
        var settings = new DispatchCompatibilitySettings { ReleaseDelayMs = 400, WriteDiagnosticLog = false };
        // The send delegate records each event and returns 1, and the third delegate is a no-op;
        // settings is read through a lambda, so the stabilizer sees the object built above.
        using var stabilizer = new ConnectorEventStabilizer(() => settings, e => { sent.Add(e); return 1; }, _ => { });
        stabilizer.Handle(Call("a", "Klingelt"));
        stabilizer.Handle(Call("a", "Beendet"));
        // The pick-up arrives under a new id with another spelling of the caller: it continues call "a".
        stabilizer.Handle(Call("b", "Verbunden", "+4930123456"));
        // The ring goes out without waiting; the pick-up then comes out under the first call's id
        // and caller, so neither id "b" nor the +49 spelling reaches the sink.
        Assert.True(sent.TryTake(out var ring, 1000));
        Assert.True(sent.TryTake(out var connected, 1000));
        Assert.Equal(("a", "Klingelt"), (ring.CallId, ring.State));
        Assert.Equal(("a", "Verbunden", "030123456"), (connected.CallId, connected.State, connected.Caller));
        // Waiting 800 ms, twice the 400 ms release delay, shows the held end was dropped rather
        // than only delayed.
        Assert.False(sent.TryTake(out var late, 800), "held end was sent: " + late?.State);
        // The stabilizer keeps the link from the id it sent back to the id the events arrived
        // under.
        Assert.Equal("b", stabilizer.ResolveServerCallId("a"));
    }

    [Fact]
    public void HeldEndOfUnansweredCallIsSentAfterReleaseDelay()
    {
        var sent = new BlockingCollection<CtiCallEvent>();
        var settings = new DispatchCompatibilitySettings { ReleaseDelayMs = 300, WriteDiagnosticLog = false };
        using var stabilizer = new ConnectorEventStabilizer(() => settings, e => { sent.Add(e); return 1; }, _ => { });
        stabilizer.Handle(Call("c", "Klingelt"));
        stabilizer.Handle(Call("c", "Beendet"));
        // The ring arrives at once. Nothing comes within 150 ms, half the 300 ms delay, and the
        // end follows within 2 s, so it was held and then released unchanged.
        Assert.True(sent.TryTake(out _, 1000));
        Assert.False(sent.TryTake(out _, 150));
        Assert.True(sent.TryTake(out var end, 2000));
        Assert.Equal(("c", "Beendet"), (end.CallId, end.State));
    }

    [Fact]
    public void BridgeRefusesWrongToken()
    {
        var port = FreePort();
        using var bridge = new LocalTapiBridge(new CtiConnectorClientSettings { LocalPort = port, LocalToken = "4F1C9A0E77D2" }, () => "");
        bridge.Start();
        using var peer = new Peer(port, "wrong");
        // A wrong token gets one error line, and then the stream ends; ReadLine returns null only
        // at end of stream, while a read timeout would throw instead.
        Assert.Equal("ERROR\tAUTH", peer.Read());
        Assert.Null(peer.Read());
        Assert.False(bridge.ProviderConnected);
    }

    // A provider logging in while calls are published from another thread gets "OK" first, then only whole lines.
    [Fact]
    public void BridgeSendsOkThenWholeLinesWhileCallsArePublished()
    {
        var port = FreePort();
        using var bridge = new LocalTapiBridge(new CtiConnectorClientSettings { LocalPort = port, LocalToken = "4F1C9A0E77D2" }, () => "");
        bridge.Start();
        // A 500-entry line list gives the bridge a long stretch of output to write while the
        // publisher is pushing calls at the same time.
        bridge.UpdateLines(Enumerable.Range(0, 500).Select(i => new CtiLineInfo("tapi:" + i, "tapi", i, "Leitung " + i, false, "", true, true, true, true)).ToList());
        using var stop = new CancellationTokenSource();
        // Publishes the same ringing call in a tight loop until cancelled, so CALL lines compete
        // with the login reply and the line list.
        var publisher = Task.Run(() => { while (!stop.IsCancellationRequested) bridge.PublishCall(Call("a", "Klingelt")); });
        using var peer = new Peer(port, "4F1C9A0E77D2");
        // Reads 700 lines whatever their order; past the first, some are line-list entries and
        // some are calls, in whatever mix the threads produced.
        var seen = Enumerable.Range(0, 700).Select(_ => peer.Read()).ToList();
        stop.Cancel();
        publisher.Wait();
        Assert.Equal("OK", seen[0]);
        // Every line after OK must match one whole shape: CALL with six base64 fields, the LINES
        // count, or LINE with a number, two base64 fields and three 1 flags. The anchors make a
        // torn or interleaved write fail.
        Assert.All(seen.Skip(1), x => Assert.Matches(@"^(CALL(\t[\w+/=]+){6}|LINES\t500|LINE\t\d+(\t[\w+/=]+){2}(\t1){3})$", x));
    }

    internal static int FreePort()
    {
        // Port 0 makes the system choose a free loopback port, which is read back and released for
        // the caller to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    // A TAPI provider as the workstation driver talks to the bridge: tab-separated lines, strings in base64.
    internal sealed class Peer : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;
        public Peer(int port, string token)
        {
            tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            // A read that waits longer than five seconds throws instead of hanging the test.
            tcp.ReceiveTimeout = 5000;
            reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
            // UTF-8 without a byte order mark, flushed per line, so the HELLO line is on the wire
            // when the constructor returns.
            writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine("HELLO\t" + token);
        }
        public string? Read() => reader.ReadLine();
        /// <summary>
        /// The first field is the command word as is; every later field is sent as base64 of its
        /// UTF-8 bytes, and the fields are joined with tabs.
        /// </summary>
        public void Send(params string[] fields) => writer.WriteLine(string.Join("\t", fields.Select((x, i) => i == 0 ? x : Convert.ToBase64String(Encoding.UTF8.GetBytes(x)))));
        public void Dispose() => tcp.Dispose();
    }
}
