/*
 * Drives telephony parts against local sockets and generated audio. The call monitor reads a text
 * feed from a loopback TCP listener and raises CallSignal events. The connection check sends a SIP
 * OPTIONS request to a UDP socket acting as the server. The hub merges two reports of one call
 * into one live row. The G.711 codec and the DTMF detector are checked on µ-law samples built by
 * Tone.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AnrufPilot.Core;
using Xunit;

namespace AnrufPilot.Tests.Core;

// FRITZ!Box call monitor against a local listener, G.711 and in-band key detection.
public class TelephonyTests
{
    [Fact]
    public async Task CallMonitorTurnsFeedLinesIntoSignals()
    {
        // Port 0 lets the system pick a free port, which is read back into the monitor settings.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var signals = new List<CallSignal>(); var ended = new TaskCompletionSource<bool>();
        using var monitor = new FritzCallMonitor("primary", "Anlage 1", new FritzMonitorSettings { Enabled = true, Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port });
        // The handler may run on the monitor's reading thread, so the list is locked; the final
        // line for call "0" releases the wait.
        monitor.Signal += x => { lock (signals) signals.Add(x); if (x.State == "Beendet" && x.Id == "0") ended.TrySetResult(true); };
        try
        {
            monitor.Start(CancellationToken.None);
            using var box = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // The feed holds a ring, a connect, an outgoing call with id 1, an unparseable line
            // "kaputt" that must be skipped without stopping, and a disconnect after 55 seconds.
            var feed = "03.01.25 10:00:00;RING;0;01711234567;301234;SIP0;\n03.01.25 10:00:05;CONNECT;0;10;01711234567;\n" +
                       "03.01.25 10:01:00;CALL;1;11;301234;030999;SIP0;\nkaputt\n03.01.25 10:02:00;DISCONNECT;0;55;\n";
            var bytes = Encoding.ASCII.GetBytes(feed); await box.GetStream().WriteAsync(bytes, 0, bytes.Length);
            await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(monitor.Ready);
        }
        finally { listener.Stop(); }
        // CONNECT and DISCONNECT lines carry no numbers of their own, so the monitor has to keep
        // both numbers from the RING of call "0".
        Assert.Equal([("0", "Eingehend", "Klingelt", "01711234567", "301234"), ("0", "Eingehend", "Verbunden", "01711234567", "301234"),
            ("1", "Ausgehend", "Wählt", "030999", "301234"), ("0", "Eingehend", "Beendet", "01711234567", "301234")],
            signals.Select(x => (x.Id, x.Direction, x.State, x.RemoteNumber, x.LocalNumber)));
        Assert.Equal(55, signals[3].DurationSeconds);
        // The feed time is read as day.month.two-digit year in local time.
        Assert.Equal(new DateTimeOffset(new DateTime(2025, 1, 3, 10, 0, 5)), signals[1].Time);
    }

    [Fact]
    public async Task ConnectionCheckAsksTheServerWithOptions()
    {
        using var pbx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Acts as the server: it answers with a 404 that copies Via, From, To, Call-ID and CSeq so
        // the reply can be matched to the request.
        var answer = Task.Run(async () =>
        {
            var r = await pbx.ReceiveAsync();
            var request = Encoding.UTF8.GetString(r.Buffer);
            var headers = string.Join("\r\n", request.Split(["\r\n"], StringSplitOptions.None).Where(h => h.StartsWith("Via:") || h.StartsWith("From:") || h.StartsWith("To:") || h.StartsWith("Call-ID:") || h.StartsWith("CSeq:")));
            var reply = Encoding.UTF8.GetBytes("SIP/2.0 404 Not Found\r\n" + headers + "\r\nContent-Length: 0\r\n\r\n");
            await pbx.SendAsync(reply, reply.Length, r.RemoteEndPoint);
            return request;
        });
        var sip = new SipSettings { Server = "127.0.0.1:" + ((IPEndPoint)pbx.Client.LocalEndPoint!).Port, User = "621" };
        var rows = await new ConnectionDiagnostics().RunAsync(sip, new SipConnectionState(false, false, null, null), false, null, CancellationToken.None);
        Assert.StartsWith("OPTIONS sip:127.0.0.1:", await answer.WaitAsync(TimeSpan.FromSeconds(5)));
        // Even a 404 gives CheckState.OK for the OPTIONS step, because the server did answer; the
        // detail spells out the code.
        Assert.Equal(("SIP-Abfrage OPTIONS", CheckState.OK), (rows.Last().Step, rows.Last().State));
        Assert.Contains("HTTP-Code 404: SIP-Ziel oder Nebenstelle nicht gefunden.", rows.Last().Detail);
        Assert.Contains("SIP-Schnittstelle 127.0.0.1:", rows.Single(x => x.Step == "Sendefähigkeit").Detail);
    }

    [Fact]
    public void LiveRowMergesTheNationalAndInternationalFormOfOneNumber()
    {
        using var dir = new TempFolder(); using var hub = new TelephonyHub(dir.Repository(), null!, null!, new BasicLicense());
        var now = DateTimeOffset.UtcNow;
        // The two reports differ in source, call id ("0" and "7") and number form, and are one
        // second apart.
        hub.ObserveExternal(new CallSignal("FRITZ!Box", "primary", "Anlage 1", "0", "Eingehend", "Klingelt", "0301234567", "100", now));
        hub.ObserveExternal(new CallSignal("TAPI", "primary", "Anlage 1", "7", "Eingehend", "Klingelt", "+49301234567", "100", now.AddSeconds(1)));
        // Both become one row, with the two sources joined as "FRITZ!Box + TAPI".
        Assert.Equal("FRITZ!Box + TAPI", Assert.Single(hub.LiveCalls).Source);
    }

    [Fact]
    public void G711DecodesAndConvertsBetweenLaws()
    {
        // 0xFF decodes to silence, while 0x00 and 0x80 give the two extreme values ±32124.
        Assert.Equal((0, -32124, 32124), (G711.FromMu(0xFF), G711.FromMu(0x00), G711.FromMu(0x80)));
        var mu = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        // Converts all 256 µ-law codes to A-law (false) and back (true).
        var back = G711.Convert(G711.Convert(mu, false), true);
        for (int i = 0; i < 256; i++)
        {
            // Encoding a decoded value and decoding it again returns the same value for every
            // code.
            Assert.Equal(G711.FromMu(mu[i]), G711.FromMu(G711.ToMu(G711.FromMu(mu[i]))));
            // µ-law → A-law → µ-law stays within one quantisation step of the larger law.
            Assert.InRange(Math.Abs(G711.FromMu(back[i]) - G711.FromMu(mu[i])), 0, Math.Max(16, Math.Abs((int)G711.FromMu(mu[i])) / 16));
        }
    }

    /// <summary>
    /// Produces ms × 8 µ-law samples at 8000 Hz, so 90 ms gives 720 bytes. Each sample is amplitude
    /// × (sin low + sin high) and can peak near 12000 for two tones. With high set to 0 only one
    /// tone sounds, and with both frequencies 0 the result is silence.
    /// </summary>
    internal static byte[] Tone(double low, double high, int ms, double amplitude = 6000) =>
        Enumerable.Range(0, ms * 8).Select(i => G711.ToMu((short)(amplitude * (Math.Sin(2 * Math.PI * low * i / 8000) + (high > 0 ? Math.Sin(2 * Math.PI * high * i / 8000) : 0))))).ToArray();

    [Fact]
    public void DtmfDetectorFindsEachKeyOnceAndIgnoresOtherSound()
    {
        // The pairs are the standard DTMF low and high frequencies for each key.
        var keys = new Dictionary<char, (double, double)> { ['1'] = (697, 1209), ['5'] = (770, 1336), ['9'] = (852, 1477), ['*'] = (941, 1209), ['0'] = (941, 1336), ['#'] = (941, 1477), ['3'] = (697, 1477) };
        var audio = new List<byte>();
        // Each key sounds for 90 ms and is followed by 60 ms of silence.
        foreach (var (low, high) in keys.Values) { audio.AddRange(Tone(low, high, 90)); audio.AddRange(Tone(0, 0, 60)); }
        audio.AddRange(Tone(697, 1209, 90, 60));   // too quiet
        audio.AddRange(Tone(1000, 0, 300));        // a single tone is no key
        audio.AddRange(Tone(697, 1209, 20));       // too short
        var detector = new DtmfDetector(); var found = new StringBuilder();
        // Fed in 160-byte chunks of 20 ms each; a 90 ms tone spans several chunks, and Process
        // returns a key only once per tone.
        for (int i = 0; i < audio.Count; i += 160) if (detector.Process(audio.Skip(i).Take(160).ToArray()) is char key) found.Append(key);
        // Only the seven loud, long two-tone keys are found, in order.
        Assert.Equal("159*0#3", found.ToString());
    }
}
