/*
 * Tests MailService against SmtpPeer, a loopback TCP responder that accepts one connection, sends
 * an optional greeting, answers each line received with a scripted reply and records every line.
 * Validate is checked without a network. ProbeAsync is run against a server lacking STARTTLS and
 * against a silent one. SendAsync is checked for the unclear log row it writes when refused. The
 * last test covers CallRecorder's stereo WAVE, the encrypted recording file and the retention
 * purge.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AnrufPilot.Core;
using AnrufPilot.Tests.Core;
using Xunit;

namespace AnrufPilot.Tests.Mail;

/// <summary>A plain SMTP peer on 127.0.0.1 for one connection: sends the greeting, then answers each line with reply(line) (null: silent).</summary>
internal sealed class SmtpPeer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which Port reads back.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    public readonly List<string> Lines = [];
    /// <summary>
    /// A null greeting sends nothing first, and a null reply leaves that line unanswered.
    /// </summary>
    public SmtpPeer(string? greeting, Func<string, string?> reply)
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // Appends CR LF. Multi-line replies carry their own inner CR LF, as the EHLO
                // answers below do.
                async Task Send(string? text) { if (text != null) { var b = Encoding.ASCII.GetBytes(text + "\r\n"); await stream.WriteAsync(b, 0, b.Length); } }
                await Send(greeting);
                // Runs until the client closes, when ReadLineAsync returns null. Lines is locked
                // because the test reads it from another thread.
                for (string? line; (line = await reader.ReadLineAsync()) != null;) { lock (Lines) Lines.Add(line); await Send(reply(line)); }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
        });
    }
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    /// <summary>
    /// Stopping the listener makes a pending accept or read end in one of the caught exceptions,
    /// which ends the task quietly.
    /// </summary>
    public void Dispose() => listener.Stop();
}

// MailService (settings check, STARTTLS probe, send and its log row) and the recording store.
public class MailTests
{
    /// <summary>
    /// A complete set of settings on the given port, and Validate accepts it on port 587.
    /// </summary>
    internal static MailSettings At(int port) => new() { Host = "127.0.0.1", Port = port, User = "pilot", Password = "geheim", From = "pilot@example.test", To = "buero@example.test" };

    [Fact]
    public void ValidateRefusesUrlsImplicitTlsAddressListsAndAMissingPassword()
    {
        MailService.Validate(At(587));
        string Refused(Action<MailSettings> change) { var s = At(587); change(s); return Assert.Throws<InvalidOperationException>(() => MailService.Validate(s)).Message; }
        // One change per case: a URL as host, implicit-TLS port 465, an address with a display
        // name, a CR LF header injection in the recipient, and an empty password.
        Assert.StartsWith("SMTP-Hostname", Refused(s => s.Host = "https://smtp.example.test"));
        Assert.Contains("Port 465", Refused(s => s.Port = 465));
        Assert.StartsWith("Eine einzelne", Refused(s => s.From = "Büro <buero@example.test>"));
        Assert.StartsWith("Eine einzelne", Refused(s => s.To = "buero@example.test\r\nBcc: x@example.test"));
        Assert.StartsWith("SMTP-Passwort", Refused(s => s.Password = ""));
    }

    [Fact]
    public async Task ProbeStopsAtAServerWithoutStartTls()
    {
        using var peer = new SmtpPeer("220 mail.example.test ESMTP", l => l.StartsWith("EHLO") ? "250-mail.example.test\r\n250 AUTH PLAIN LOGIN" : "221 Bye");
        // The EHLO answer lists AUTH but no STARTTLS, so the probe stops there.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => MailService.ProbeAsync(At(peer.Port), CancellationToken.None));
        Assert.StartsWith("SMTP-Server bietet kein STARTTLS an", ex.Message);
        // Only the EHLO line was sent, with the client's fixed host name.
        Assert.Equal(["EHLO anrufpilot.local"], peer.Lines);
    }

    [Fact]
    public async Task ProbeGivesUpOnASilentServer()
    {
        using var peer = new SmtpPeer(null, _ => null);
        // Cancelled after one second. The ten-second delay only bounds how long the test waits.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var probe = MailService.ProbeAsync(At(peer.Port), cancel.Token);
        Assert.Same(probe, await Task.WhenAny(probe, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.True(probe.IsFaulted || probe.IsCanceled);
    }

    [Fact]
    public async Task SendRefusedByTheServerIsLoggedUnclearWithoutCredentials()
    {
        using var folder = new TempFolder();
        var repo = folder.Repository();
        // STARTTLS is advertised but refused with 454.
        using var peer = new SmtpPeer("220 mail.example.test ESMTP", l => l.StartsWith("EHLO") ? "250-mail.example.test\r\n250-STARTTLS\r\n250 AUTH PLAIN" : l == "STARTTLS" ? "454 4.7.0 TLS not available" : "221 Bye");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new MailService(repo).SendAsync(At(peer.Port), "Zusammenfassung", "Text", null, CancellationToken.None));
        Assert.StartsWith("E-Mail-Versand nicht bestätigt", ex.Message);
        var row = Assert.Single(repo.GetMailLog());
        Assert.Equal(("buero@example.test", "Zusammenfassung", "Unklar"), (row.To, row.Subject, row.State));
        // No AUTH or MAIL line was sent, so the credentials never went out without TLS.
        Assert.DoesNotContain(peer.Lines, l => l.StartsWith("AUTH") || l.StartsWith("MAIL"));
    }

    [Fact]
    public void RecordingIsStoredEncryptedReadBackAndPurgedAfterAtMost30Days()
    {
        using var folder = new TempFolder();
        // XOR with 0x5A undoes itself, so the same function serves both for writing and for
        // reading.
        Func<byte[], byte[]> xor = b => b.Select(x => (byte)(x ^ 0x5A)).ToArray();
        var repo = new Repository(folder.Path, xor, xor);
        var recorder = new CallRecorder(10);
        recorder.Add(Enumerable.Repeat((byte)0x20, 160).ToArray(), fromCaller: true);
        recorder.Add(Enumerable.Repeat((byte)0xA0, 160).ToArray(), fromCaller: false);
        var wave = recorder.Finish();
        // The WAVE header is 44 bytes: offset 22 holds the channel count, 24 the sample rate and
        // 40 the data size.
        Assert.Equal((2, 8000, wave.Length - 44), (BitConverter.ToInt16(wave, 22), BitConverter.ToInt32(wave, 24), BitConverter.ToInt32(wave, 40)));
        // Each 4-byte frame holds a 16-bit left sample and then a 16-bit right sample.
        var frames = Enumerable.Range(0, (wave.Length - 44) / 4).Select(i => (Left: BitConverter.ToInt16(wave, 44 + 4 * i), Right: BitConverter.ToInt16(wave, 46 + 4 * i))).ToList();
        Assert.Contains(frames, f => f.Left == G711.FromMu(0x20));   // caller left, assistant right
        Assert.Contains(frames, f => f.Right == G711.FromMu(0xA0));

        repo.StoreRecording(new RecordingRecord { CallId = "alt", Caller = "0301234567" }, wave);
        var stored = Assert.Single(repo.GetRecordings());
        // The stored file holds the XOR-ed bytes, not the WAVE itself.
        Assert.NotEqual(wave, File.ReadAllBytes(Path.Combine(folder.Path, "Aufnahmen", stored.Id + ".dat")));
        Assert.Equal(wave, repo.ReadRecording(stored.Id));

        var s = repo.Settings; s.Recording.RetentionDays = 90; repo.SetSettings(s);   // counts as 30
        repo.StoreRecording(new RecordingRecord { CallId = "neu" }, wave);
        // alt is 31 days old and neu is 29, so only alt lies beyond the 30-day limit.
        repo.UpdateData(d => { d.Recordings.Single(r => r.CallId == "alt").Created = DateTimeOffset.UtcNow.AddDays(-31); d.Recordings.Single(r => r.CallId == "neu").Created = DateTimeOffset.UtcNow.AddDays(-29); });
        repo.Purge();
        Assert.Equal("neu", Assert.Single(repo.GetRecordings()).CallId);
        // Purge removed the old recording's file as well as its record.
        Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "Aufnahmen")));
    }
}
