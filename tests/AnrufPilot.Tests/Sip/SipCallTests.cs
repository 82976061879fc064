/*
 * Drives whole calls through TelephonyHub against SipPeer, a scripted phone system on loopback
 * that plays the caller, the transfer target and the registrar. The tests answer the program's
 * requests with peer.Next and peer.Reply in the order the program sends them. Hub builds the
 * shared settings and flow, and Fill makes every announcement recognisable by its byte. Until
 * polls hub or repository state because calls end asynchronously, and DigestOk recomputes the
 * program's authentication answers. The tests cover answering with recording consent, transfer by
 * REFER and by bridge, registration, a second connection and the one-call limit.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AnrufPilot.Core;
using AnrufPilot.Tests.Core;
using Xunit;

namespace AnrufPilot.Tests.Sip;

// Calls through TelephonyHub, SipHost, SipCall and FlowRunner over the SIPSorcery stand-in, against a phone system on
// 127.0.0.1 (SipPeer). Flow: greeting → menu (1 forwards to 0301234, 2 or nothing hangs up).
public class SipCallTests
{
    // Each announcement is 200 ms of one µ-law byte, so the peer can tell them apart in the RTP it receives.
    private sealed class Fill : IAnnouncements
    {
        /// <summary>
        /// 1600 bytes at µ-law's 8000 samples per second give the 200 ms. Every id other than the
        /// two named ones, such as "menue", gets 0x33.
        /// </summary>
        public Task<byte[]> GetPcmuAsync(Announcement a, Settings s, CancellationToken ct) =>
            Task.FromResult(Enumerable.Repeat(a.Id switch { "recording-consent" => (byte)0x11, "hallo" => (byte)0x22, _ => (byte)0x33 }, 1600).ToArray());
    }
    private sealed class NoDispatch : IDispatch { public bool Enabled => false; public bool Automatic => false; public Task<Order> SubmitAsync(Order o, CancellationToken ct) => Task.FromResult(o); }

    /// <summary>
    /// The repository is returned with the hub so tests can read stored calls and recordings.
    /// change runs after the defaults and before SetSettings, so it can override any of them.
    /// </summary>
    private static (TelephonyHub, Repository) Hub(TempFolder dir, SipPeer peer, Action<Settings>? change = null)
    {
        var repo = dir.Repository(); var s = RulesTests.Valid();
        // With Register off the program only listens. Its LocalPort is taken from peer.Program,
        // which is where the peer sends its requests.
        s.Sip = new SipSettings { Server = "127.0.0.1:" + peer.Port, Register = false, BindAddress = "127.0.0.1", LocalPort = peer.Program.Port, DialTimeoutSeconds = 10 };
        s.DirectSipFlowEnabled = true; s.Assistant.DtmfShortcuts.Clear();
        s.Announcements = [new() { Id = "hallo" }, new() { Id = "menue" }];
        s.StartNode = "start"; s.FallbackNode = "weiter";
        // The Failure of the forwarding step leads to ende, which is the path the busy outcome of
        // the REFER theory takes.
        s.Nodes = [new() { Id = "start", Action = NodeAction.Ansage, AnnouncementId = "hallo", Next = "menu" },
            new() { Id = "menu", Action = NodeAction.Menü, AnnouncementId = "menue", Seconds = 5, Digit1 = "weiter", Digit2 = "ende", Failure = "ende" },
            new() { Id = "weiter", Action = NodeAction.Weiterleiten, Phone = "0301234", Failure = "ende" },
            new() { Id = "ende", Action = NodeAction.Auflegen }];
        change?.Invoke(s); repo.SetSettings(s);
        // BasicLicense has no "multi-call": one call at a time.
        return (new TelephonyHub(repo, new Fill(), new NoDispatch(), new BasicLicense()), repo);
    }

    /// <summary>
    /// Polls done every 50 ms. The deadline is checked only after done has returned false, so a
    /// condition met at the last poll still passes.
    /// </summary>
    private static async Task Until(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException("Zustand nicht erreicht.");
    }

    /// <summary>
    /// Recomputes the MD5 digest answer from the parameters in header and compares it with the
    /// response the program sent, using the password the tests configure.
    /// </summary>
    private static bool DigestOk(string request, string header, string method)
    {
        // Parses name=value pairs with optional quotes; a value ends at the first quote or comma.
        // A repeated name would make ToDictionary throw.
        var p = Regex.Matches(SipPeer.H(request, header), "(\\w+)=\"?([^\",]*)\"?").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        string Md5(string x) { using var md5 = MD5.Create(); return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(x)).Select(b => b.ToString("x2"))); }
        string ha1 = Md5($"{p["username"]}:{p["realm"]}:secret"), ha2 = Md5($"{method}:{p["uri"]}");
        // With qop the answer is MD5(HA1:nonce:nc:cnonce:qop:HA2), as for the REGISTER test's auth
        // challenge. Without qop it is MD5(HA1:nonce:HA2), as for the bridge test's 407 challenge.
        return p["response"] == (p.ContainsKey("qop") ? Md5($"{ha1}:{p["nonce"]}:{p["nc"]}:{p["cnonce"]}:{p["qop"]}:{ha2}") : Md5($"{ha1}:{p["nonce"]}:{ha2}"));
    }

    [Fact]
    public async Task CallIsAnsweredRecordedAfterKeyOneHungUpByAToneKeyAndMergedWithTheCallMonitor()
    {
        using var dir = new TempFolder(); using var peer = new SipPeer();
        // Port 0 lets the system pick a free port. The settings then point the call monitor at it,
        // and the program connects to it as a client.
        var box = new TcpListener(IPAddress.Loopback, 0); box.Start();
        var (hub, repo) = Hub(dir, peer, s => { s.Recording.Enabled = true; s.FritzMonitor = new() { Enabled = true, Host = "127.0.0.1", Port = ((IPEndPoint)box.LocalEndpoint).Port }; });
        try
        {
            await hub.StartAsync(CancellationToken.None);
            Assert.True(hub.SipReady); // listening without registration
            using var monitor = await box.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // A ring line in the monitor's semicolon format, with 0301111 as caller and 100 as the
            // called number. These are the numbers the merged call record must show.
            var ring = Encoding.ASCII.GetBytes(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + ";RING;0;0301111;100;SIP0;\n");
            await monitor.GetStream().WriteAsync(ring, 0, ring.Length);
            await peer.Connect("c1" + Guid.NewGuid().ToString("N"));
            await peer.Caller.Heard(0x11, 0xFF); // the consent question has been played
            // Key 1 answers the consent question, after a half-second pause; the single stored
            // recording shows that consent was given.
            await Task.Delay(500); await peer.Caller.Key(1);
            await peer.Caller.Heard(0x33); // the menu: key 2 as an in-band tone
            // 697 Hz with 1336 Hz is the DTMF pair for 2. The 120 ms of tone is followed by 200 ms
            // of silence, and key 2 leads the menu to the hang-up step.
            await peer.Caller.Audio(TelephonyTests.Tone(697, 1336, 120).Concat(TelephonyTests.Tone(0, 0, 200)).ToArray());
            peer.Reply(await peer.Next("BYE"), 200, "OK");
            await Until(() => hub.LiveCalls.All(x => x.Ended.HasValue) && repo.Data.Recordings.Count == 1);
            // Ten packets follow from 1600 bytes at 160 bytes per packet. Requiring 9 allows one
            // packet to go missing.
            Assert.True(peer.Caller.Count(0x22) >= 9 && peer.Caller.Count(0x33) >= 9); // greeting and menu, 10 packets each
            var call = Assert.Single(repo.Data.Calls);
            Assert.Equal(("0301111", "100", "Beendet"), (call.RemoteNumber, call.LocalNumber, call.Status));
            var recording = Assert.Single(repo.Data.Recordings);
            Assert.Equal(call.Id, recording.CallId);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(repo.ReadRecording(recording.Id), 0, 4));
            var row = Assert.Single(hub.LiveCalls);
            Assert.Equal(("0301111", "Beendet"), (row.RemoteNumber, row.State));
            // A single live row that names both sources shows the monitor's ring and the SIP call
            // were merged rather than listed twice.
            Assert.Contains("SIP", row.Source); Assert.Contains("FRITZ!Box", row.Source);
        }
        finally { hub.Dispose(); box.Stop(); }
    }

    /// <summary>
    /// A 200 in the sipfrag counts as transferred, so the leg shows Übergeben and the call
    /// Weitergeleitet. A 486 leaves the leg unreached and the call simply ends.
    /// </summary>
    [Theory]
    [InlineData("SIP/2.0 200 OK", "Übergeben", "Weitergeleitet")]
    [InlineData("SIP/2.0 486 Busy Here", "Nicht erreicht", "Beendet")]
    public async Task MenuKeyForwardsByReferAndFollowsItsOutcome(string outcome, string leg, string status)
    {
        using var dir = new TempFolder(); using var peer = new SipPeer();
        var (hub, repo) = Hub(dir, peer);
        try
        {
            await hub.StartAsync(CancellationToken.None);
            var callId = "c2" + Guid.NewGuid().ToString("N");
            var tag = await peer.Connect(callId);
            // The menu's byte shows the greeting has passed. Key 1 chooses the forwarding step,
            // which here goes by REFER.
            await peer.Caller.Heard(0x33); await peer.Caller.Key(1);
            var refer = await peer.Next("REFER");
            Assert.Equal($"<sip:0301234@127.0.0.1:{peer.Port}>", SipPeer.H(refer, "Refer-To"));
            peer.Reply(refer, 202, "Accepted");
            // The peer reports the transfer result in a NOTIFY within the same dialog; its
            // message/sipfrag body is the outcome's status line.
            peer.Send(peer.Request("NOTIFY", callId, tag, 2, "Event: refer\r\nSubscription-State: terminated\r\nContent-Type: message/sipfrag\r\n", outcome + "\r\n"));
            // A failed transfer follows the failure step: the program hangs up itself.
            if (leg != "Übergeben") peer.Reply(await peer.Next("BYE"), 200, "OK");
            await Until(() => repo.Data.Calls.Single().Status == status && hub.LiveCalls.All(x => x.Ended.HasValue));
            // The transfer appears as its own live row with direction Ausgehend, and that row's
            // state follows the NOTIFY.
            Assert.Equal(leg, hub.LiveCalls.Single(x => x.Direction == "Ausgehend").State);
        }
        finally { hub.Dispose(); }
    }

    [Fact]
    public async Task MenuKeyForwardsThroughTheBridgeWithAudioBothWays()
    {
        using var dir = new TempFolder(); using var peer = new SipPeer();
        // Brücke makes the program call the target itself and relay the audio. The user and
        // password are needed to answer the 407 challenge.
        var (hub, repo) = Hub(dir, peer, s => { s.Sip.TransferMethod = "Brücke"; s.Sip.User = "100"; s.Sip.Password = "secret"; });
        try
        {
            await hub.StartAsync(CancellationToken.None);
            await peer.Connect("c3" + Guid.NewGuid().ToString("N"));
            await peer.Caller.Heard(0x33); await peer.Caller.Key(1);
            // The first INVITE to the target is refused with a proxy digest challenge that has no
            // qop.
            peer.Reply(await peer.Next("INVITE sip:0301234@127.0.0.1:" + peer.Port), 407, "Proxy Authentication Required", "Proxy-Authenticate: Digest realm=\"pbx\", nonce=\"n1\"\r\n");
            var invite = await peer.Next("INVITE sip:0301234@", "Proxy-Authorization:");
            Assert.True(DigestOk(invite, "Proxy-Authorization", "INVITE"));
            // The target's RTP goes to the media port the program offered in its INVITE's SDP, and
            // the 200 carries the target's own SDP.
            peer.Target.To = new IPEndPoint(IPAddress.Loopback, SipPeer.MediaPort(invite));
            peer.Reply(invite, 200, "OK", $"Contact: <sip:0301234@127.0.0.1:{peer.Port}>\r\nContent-Type: application/sdp\r\n", SipPeer.Sdp(peer.Target.Port));
            await peer.Next("ACK sip:0301234@");
            // Both sides send at the same time, each with its own byte. Hearing the other side's
            // byte shows the bridge relays audio in each direction.
            await Task.WhenAll(peer.Target.Audio(Enumerable.Repeat((byte)0x44, 4000).ToArray()), peer.Caller.Audio(Enumerable.Repeat((byte)0x55, 4000).ToArray()));
            await peer.Caller.Heard(0x44); await peer.Target.Heard(0x55);
            // The target hangs up; the bridge ends and the program hangs up the caller.
            peer.Send($"BYE sip:100@127.0.0.1:{peer.Program.Port} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{peer.Port};branch=z9hG4bKb{Guid.NewGuid():N}\r\nFrom: {SipPeer.H(invite, "To")};tag=peer\r\n" +
                $"To: {SipPeer.H(invite, "From")}\r\nCall-ID: {SipPeer.H(invite, "Call-ID")}\r\nCSeq: 1 BYE\r\nContent-Length: 0\r\n\r\n");
            peer.Reply(await peer.Next("BYE sip:0301111@"), 200, "OK");
            await Until(() => hub.LiveCalls.All(x => x.Ended.HasValue));
            Assert.Equal("Weitergeleitet", repo.Data.Calls.Single().Status);
        }
        finally { hub.Dispose(); }
    }

    [Fact]
    public async Task RegistersWithTheDigestAnswerAndUnregistersOnStop()
    {
        using var dir = new TempFolder(); using var peer = new SipPeer();
        var (hub, _) = Hub(dir, peer, s => { s.Sip.Register = true; s.Sip.User = "100"; s.Sip.Password = "secret"; });
        try
        {
            await hub.StartAsync(CancellationToken.None);
            // The 401 carries qop=auth, so the program must use the qop form of the digest.
            peer.Reply(await peer.Next("REGISTER"), 401, "Unauthorized", "WWW-Authenticate: Digest realm=\"pbx\", nonce=\"n2\", qop=\"auth\", algorithm=MD5\r\n");
            var register = await peer.Next("REGISTER", "Authorization:");
            Assert.True(DigestOk(register, "Authorization", "REGISTER"));
            peer.Reply(register, 200, "OK", $"Contact: {SipPeer.H(register, "Contact")}\r\n");
            await Until(() => hub.PrimarySipReady);
            Assert.Equal((true, 200), (hub.PrimaryConnectionState.Registered, hub.PrimaryConnectionState.ResponseCode));
            Assert.StartsWith("SIP angemeldet", hub.Connections.Single().SipStatus);
            // Dispose runs on its own task so the test can still receive and answer the
            // unregistering REGISTER. The stop task is then awaited with a 10 s limit.
            var stop = Task.Run(hub.Dispose);
            var remove = await peer.Next("REGISTER");
            Assert.Equal("0", SipPeer.H(remove, "Expires"));
            peer.Reply(remove, 200, "OK");
            await stop.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { hub.Dispose(); }
    }

    [Fact]
    public async Task FurtherConnectionRegistersOnItsOwnPortAndTakesACallButNotOnTheMainPort()
    {
        using var dir = new TempFolder(); using var peer = new SipPeer(); using var further = new SipPeer();
        var (hub, repo) = Hub(dir, peer, s => s.AdditionalConnections = [new() { Name = "Anlage 2", Sip = new SipSettings { Server = "127.0.0.1:" + further.Port, Register = false, BindAddress = "127.0.0.1", LocalPort = peer.Program.Port } }]);
        try
        {
            await hub.StartAsync(CancellationToken.None);
            // Both connections first share peer.Program.Port, so StartAsync reports on the first
            // connection that each active SIP connection needs its own local UDP port.
            Assert.Contains("Jede gleichzeitig aktive SIP-Anlage benötigt einen eigenen lokalen UDP-Port.", hub.Connections[0].SipStatus);
            var s = repo.Settings; var second = s.AdditionalConnections[0].Sip;
            (s.Sip.User, s.Sip.Password, second.Register, second.User, second.Password, second.LocalPort) = ("621", "secret", true, "622", "secret", further.Program.Port);
            s.Sip.Register = true; repo.SetSettings(s);
            // Starting again applies the edited settings: distinct local ports, and registration
            // on both connections, each with its own user.
            await hub.StartAsync(CancellationToken.None);
            foreach (var registrar in new[] { peer, further }) { var r = await registrar.Next("REGISTER"); registrar.Reply(r, 200, "OK", $"Contact: {SipPeer.H(r, "Contact")}\r\n"); }
            await Until(() => hub.Connections.Count == 2 && hub.Connections.All(x => x.SipReady));
            // The call arrives through the second connection, and the stored call must carry that
            // connection's name.
            await further.Connect("c7" + Guid.NewGuid().ToString("N"));
            await further.Caller.Heard(0x22);
            Assert.Equal("Anlage 2", repo.Data.Calls.Single().ConnectionName);
            var stop = Task.Run(hub.Dispose);
            // On stop both connections unregister with Expires: 0, and each registrar confirms.
            foreach (var registrar in new[] { peer, further }) registrar.Reply(await registrar.Next("REGISTER", "Expires: 0"), 200, "OK");
            await stop;
        }
        finally { hub.Dispose(); }
    }

    [Fact]
    public async Task SecondCallIsBusyWhileTheOnlySlotIsTaken()
    {
        using var dir = new TempFolder(); using var peer = new SipPeer();
        var (hub, _) = Hub(dir, peer);
        try
        {
            await hub.StartAsync(CancellationToken.None);
            await peer.Connect("c5" + Guid.NewGuid().ToString("N"));
            var second = "c6" + Guid.NewGuid().ToString("N");
            // While the first call holds the only slot, this INVITE must be refused with 486 under
            // its own Call-ID, and the active count stays at 1.
            peer.Invite(second, "0307777");
            Assert.Equal(second, SipPeer.H(await peer.Next("SIP/2.0 486"), "Call-ID"));
            Assert.Equal(1, hub.ActiveCalls);
        }
        finally { hub.Dispose(); }
    }
}
