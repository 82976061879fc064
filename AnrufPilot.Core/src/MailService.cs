/*
 * Sends notification mail over SMTP with STARTTLS, probes an SMTP server, records a call's audio
 * and asks the caller for consent to record. SendAsync validates the settings, writes a MailRecord
 * to the repository before sending and updates that row afterwards. On Mono it runs the SMTP
 * dialog itself through SendStartTlsAsync, which shares ReadAsync and CommandAsync with
 * ProbeAsync. CallRecorder builds a stereo WAV that can go out as the attachment, and
 * RecordingConsent returns the played text only after the caller agrees.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AnrufPilot.Core;

public sealed class MailSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
}

public sealed class RecordingSettings
{
    public bool Enabled { get; set; }
    public int RetentionDays { get; set; } = 7;
    public int MaxSeconds { get; set; } = 300;
    public string Purpose { get; set; } = "Bearbeitung Ihres Anliegens";
}

public sealed class RecordingRecord
{
    public string Id { get; set; } = "";
    public string CallId { get; set; } = "";
    public string Caller { get; set; } = "";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ConsentAt { get; set; }
    public int Seconds { get; set; }
    public string ConsentText { get; set; } = "";
    public string Status { get; set; } = "Gespeichert";
}

public sealed class MailRecord
{
    /// <summary>
    /// Each record gets a new 32-hex-digit id, which SendAsync uses to find its own log row again.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    public string State { get; set; } = "Wird gesendet";
    public string Detail { get; set; } = "";
}
public sealed class MailService
{
    private readonly Repository repo;
    public MailService(Repository repo) => this.repo = repo;
    public static void Validate(MailSettings s)
    {
        if (Uri.CheckHostName(s.Host) == UriHostNameType.Unknown || s.Host.Any(char.IsWhiteSpace))
            throw new InvalidOperationException("SMTP-Hostname ohne https:// eintragen.");
        // Port 465 is refused because both send paths open the connection unencrypted and then
        // upgrade it with STARTTLS.
        if (s.Port is < 1 or > 65535 || s.Port == 465)
            throw new InvalidOperationException("SMTP mit STARTTLS verwenden, üblicherweise Port 587. Port 465 (implizites TLS) wird hier nicht unterstützt.");
        foreach (string raw in new[] { s.From, s.To })
        {
            // Only a lone address passes: a form with a display name parses to an Address that
            // differs from the trimmed input, and control characters are refused, so no CR or LF
            // can reach the MAIL FROM, RCPT TO or header lines.
            if (raw.Any(char.IsControl) || !TryAddress(raw, out var parsed) || parsed.Address != raw.Trim())
                throw new InvalidOperationException("Eine einzelne gültige Absender- und Empfängeradresse eintragen.");
        }
        // A user name without a password is refused; an empty user name means sending without
        // authentication.
        if (s.User.Length > 0 && String.IsNullOrEmpty(s.Password)) throw new InvalidOperationException("SMTP-Passwort bzw. App-Passwort fehlt.");
    }
    // MailAddress.TryCreate of newer frameworks.
    private static bool TryAddress(string raw, out MailAddress parsed) { try { parsed = new MailAddress(raw); return true; } catch (Exception ex) when (ex is FormatException or ArgumentException) { parsed = null!; return false; } }
    /// <summary>
    /// Invalid input throws before anything is logged; once the log row exists, any exception in
    /// the send step, including cancellation or the 45-second limit, sets the row to Unklar and is
    /// rethrown as one generic InvalidOperationException.
    /// </summary>
    public async Task SendAsync(MailSettings settings, string subject, string body, byte[]? wave, CancellationToken ct)
    {
        var s = Json.Clone(settings);
        Validate(s);
        if (subject.Any(char.IsControl) || subject.Length > 180) throw new InvalidOperationException("Ungültiger Betreff.");
        // The limit is 20 MiB, 20,971,520 bytes, measured before base64 encoding makes the
        // attachment about a third larger.
        if (wave?.Length > 20 * 1024 * 1024) throw new InvalidOperationException("Aufnahme überschreitet die Versandgrenze von 20 MB.");
        using var msg = new MailMessage(s.From, s.To) { Subject = subject, Body = body, SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8 };
        if (wave != null) msg.Attachments.Add(new Attachment(new MemoryStream(wave, false), "Anrufaufnahme.wav", "audio/wav"));
        using var smtp = new SmtpClient(s.Host, s.Port) { EnableSsl = true, UseDefaultCredentials = false, DeliveryMethod = SmtpDeliveryMethod.Network };
        if (s.User.Length > 0) smtp.Credentials = new NetworkCredential(s.User, s.Password);
        var row = new MailRecord { To = s.To, Subject = subject };
        // The row is logged before the attempt, in its default state Wird gesendet, so an attempt
        // whose outcome is never written still leaves a trace.
        repo.UpdateData(d => d.MailLog.Add(row));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        // On Mono the hand-built STARTTLS path sends the message; elsewhere SmtpClient sends msg,
        // and the linked token cancels it through SendAsyncCancel. Success means only that the
        // server accepted the message.
        try { if (OnMono) await SendStartTlsAsync(s, subject, body, wave, timeout.Token); else using (timeout.Token.Register(smtp.SendAsyncCancel)) await smtp.SendMailAsync(msg); repo.UpdateData(d => { var x = d.MailLog.Find(q => q.Id == row.Id)!; x.State = "Server hat angenommen"; x.Detail = "SMTP-Annahme bestätigt. Zustellung im Empfängerpostfach nicht nachgewiesen."; }); }
        catch { repo.UpdateData(d => { var x = d.MailLog.Find(q => q.Id == row.Id)!; x.State = "Unklar"; x.Detail = "Versand nicht bestätigt. SMTP-Zugang und Empfängerpostfach prüfen. Kein automatischer Wiederholungsversuch."; }); throw new InvalidOperationException("E-Mail-Versand nicht bestätigt. SMTP-Zugang, STARTTLS, App-Passwort und Empfänger prüfen. Vor erneutem Versand im Postfach nachsehen, um Doppelversand zu vermeiden."); }
    }
    // Mono's SmtpClient runs STARTTLS with TLS 1.0 only, which current servers refuse: there the message goes out
    // as plain MIME over the same STARTTLS dialog as ProbeAsync (TLS 1.2, certificate checked as there).
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
    private static async Task SendStartTlsAsync(MailSettings s, string subject, string body, byte[]? wave, CancellationToken ct)
    {
        // Sends cmd unless it is null, reads the whole reply and requires it to start with code;
        // otherwise it throws with the server's reply text.
        async Task<string> Step(Stream x, string? cmd, string code) { if (cmd != null) await CommandAsync(x, cmd, ct); string r = await ReadAsync(x, ct); return r.StartsWith(code) ? r : throw new InvalidOperationException("SMTP: " + r.Trim()); }
        static string B64(byte[] x) => Convert.ToBase64String(x, Base64FormattingOptions.InsertLineBreaks);
        // Closing the TcpClient when the token fires ends any pending read or write, as in
        // ProbeAsync.
        using var tcp = new TcpClient(); using var abort = ct.Register(tcp.Close); await tcp.ConnectAsync(s.Host, s.Port, ct); using var plain = tcp.GetStream();
        await Step(plain, null, "220");
        // Credentials are sent only after the server has offered and accepted STARTTLS.
        if (!(await Step(plain, "EHLO anrufpilot.local", "250")).Contains("STARTTLS", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SMTP-Server bietet kein STARTTLS an. Keine Zugangsdaten übertragen.");
        await Step(plain, "STARTTLS", "220");
        using var tls = new SslStream(plain, false);
        await tls.AuthenticateAsClientAsync(s.Host).WaitAsync(ct);
        // EHLO is sent again inside TLS because the capabilities given before STARTTLS no longer
        // apply; the choice of AUTH method uses this second reply.
        string helo = await Step(tls, "EHLO anrufpilot.local", "250");
        // AUTH PLAIN sends NUL, user, NUL and password as one base64 string; without PLAIN, AUTH
        // LOGIN is tried, sending the user and then the password as separate base64 lines after
        // each 334 prompt.
        if (s.User.Length > 0 && helo.Contains("PLAIN", StringComparison.OrdinalIgnoreCase)) await Step(tls, "AUTH PLAIN " + B64(Encoding.UTF8.GetBytes("\0" + s.User + "\0" + s.Password)), "235");
        else if (s.User.Length > 0) { await Step(tls, "AUTH LOGIN", "334"); await Step(tls, B64(Encoding.UTF8.GetBytes(s.User)), "334"); await Step(tls, B64(Encoding.UTF8.GetBytes(s.Password)), "235"); }
        // The prefix 25 lets RCPT pass with either 250 or 251.
        await Step(tls, $"MAIL FROM:<{s.From}>", "250"); await Step(tls, $"RCPT TO:<{s.To}>", "25"); await Step(tls, "DATA", "354");
        string mark = "=_" + Guid.NewGuid().ToString("N");
        // The subject is sent as a UTF-8 base64 encoded word, so non-ASCII text survives the ASCII
        // encoding of CommandAsync.
        var mime = new StringBuilder($"Date: {DateTimeOffset.UtcNow:r}\r\nFrom: <{s.From}>\r\nTo: <{s.To}>\r\nSubject: =?utf-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))}?=\r\nMIME-Version: 1.0\r\n");
        if (wave != null) mime.Append($"Content-Type: multipart/mixed; boundary=\"{mark}\"\r\n\r\n--{mark}\r\n");
        // Without a recording the message is a single text/plain part; with one, this part becomes
        // the first part of a multipart/mixed body.
        mime.Append($"Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n{B64(Encoding.UTF8.GetBytes(body))}\r\n");
        if (wave != null) mime.Append($"--{mark}\r\nContent-Type: audio/wav; name=\"Anrufaufnahme.wav\"\r\nContent-Disposition: attachment; filename=\"Anrufaufnahme.wav\"\r\nContent-Transfer-Encoding: base64\r\n\r\n{B64(wave)}\r\n--{mark}--\r\n");
        // The MIME text ends in CRLF, so the appended dot plus the CRLF from CommandAsync forms
        // the end-of-data line; every body line is base64, which contains no dot, so no line needs
        // dot-stuffing.
        await Step(tls, mime + ".", "250");
        await CommandAsync(tls, "QUIT", ct);
    }
    /// <summary>
    /// Within 12 seconds, checks the greeting, the STARTTLS offer and the certificate against Host,
    /// without logging in or sending mail; returns a status text or throws.
    /// </summary>
    public static async Task<string> ProbeAsync(MailSettings s, CancellationToken ct)
    {
        Validate(s); using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(12)); ct = timeout.Token;
        // net48 reads do not end on the token: closing the connection when it fires keeps the time limit.
        using var tcp = new TcpClient(); using var abort = ct.Register(tcp.Close); await tcp.ConnectAsync(s.Host, s.Port, ct); using var plain = tcp.GetStream();
        if (!(await ReadAsync(plain, ct)).StartsWith("220")) throw new InvalidOperationException("SMTP-Begrüßung fehlt.");
        await CommandAsync(plain, "EHLO anrufpilot.local", ct);
        string helo = await ReadAsync(plain, ct);
        if (!helo.StartsWith("250") || !helo.Contains("STARTTLS", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SMTP-Server bietet kein STARTTLS an. Keine Zugangsdaten übertragen.");
        await CommandAsync(plain, "STARTTLS", ct);
        if (!(await ReadAsync(plain, ct)).StartsWith("220")) throw new InvalidOperationException("STARTTLS abgelehnt.");
        using var tls = new SslStream(plain, false);
        // With no validation callback, SslStream rejects a certificate that does not match Host or
        // does not chain to a trusted root; WaitAsync limits the wait by the token.
        await tls.AuthenticateAsClientAsync(s.Host).WaitAsync(ct);
        await CommandAsync(tls, "EHLO anrufpilot.local", ct);
        if (!(await ReadAsync(tls, ct)).StartsWith("250")) throw new InvalidOperationException("SMTP nach TLS nicht verfügbar.");
        await CommandAsync(tls, "QUIT", ct);
        return "SMTP erreichbar; STARTTLS und Serverzertifikat geprüft. Passwort und Zustellung erst mit Testmail prüfen.";
    }
    /// <summary>
    /// Reads one byte at a time so that nothing past the reply is consumed; after STARTTLS the next
    /// bytes belong to the TLS handshake and must stay in the stream.
    /// </summary>
    internal static async Task<string> ReadAsync(Stream stream, CancellationToken token)
    {
        var all = new StringBuilder(); var line = new StringBuilder(); var one = new byte[1];
        for (int i = 0; i < 16384; i++)
        {
            if (await stream.ReadAsync(one, token) == 0) throw new InvalidOperationException("SMTP-Verbindung beendet.");
            line.Append((char)one[0]);
            if (one[0] == '\n')
            {
                string s = line.ToString();
                all.Append(s);
                line.Clear();
                // A line with a space after the three-digit code ends the reply: for "250-host"
                // followed by "250 STARTTLS", both lines are returned together.
                if (s.Length >= 4 && s[3] == ' ') return all.ToString();
            }
        }
        throw new InvalidOperationException("Ungültige SMTP-Antwort.");
    }
    /// <summary>
    /// Appends CRLF and encodes as ASCII, so any character outside ASCII is sent as a question
    /// mark.
    /// </summary>
    internal static async Task CommandAsync(Stream stream, string cmd, CancellationToken token)
        => await stream.WriteAsync(Encoding.ASCII.GetBytes(cmd + "\r\n"), token);
}
/// <summary>
/// Keeps a time-aligned copy of both call directions, one channel of 8000 samples per second each,
/// and renders it as a 16-bit stereo WAV.
/// </summary>
public sealed class CallRecorder
{
    private readonly object gate = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly short[] incoming, outgoing;
    private int length;
    private bool stopped;
    public CallRecorder(int maxSeconds)
    {
        // Capacity is clamped to 10 through 600 seconds: 300 seconds gives 2,400,000 samples per
        // channel.
        int samples = Math.Clamp(maxSeconds, 10, 600) * 8000;
        incoming = new short[samples];
        outgoing = new short[samples];
    }
    public void Add(byte[] pcmu, bool fromCaller)
    {
        lock (gate)
        {
            if (stopped) return;
            // The write position comes from the time since construction, not from the count of
            // stored samples, so gaps stay silent and both directions line up; audio that arrives
            // when the buffer is full is dropped.
            int i = (int)Math.Min(incoming.Length, clock.Elapsed.TotalSeconds * 8000);
            var target = fromCaller ? incoming : outgoing;
            int count = Math.Min(pcmu.Length, target.Length - i);
            for (int k = 0; k < count; k++) target[i + k] = G711.FromMu(pcmu[k]);
            // length marks the furthest sample written in either channel; Finish writes that many
            // frames.
            length = Math.Max(length, i + count);
        }
    }
    public byte[] Finish()
    {
        lock (gate)
        {
            // Setting stopped first turns later Add calls into no-ops, so the buffers no longer
            // change.
            stopped = true;
            using var ms = new MemoryStream(); using var w = new BinaryWriter(ms);
            // The RIFF size is 36 header bytes plus the data; each frame holds two 16-bit samples,
            // 4 bytes, so 8000 frames give 32,000 data bytes, which is also the byte rate below.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + length * 4);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)2);
            w.Write(8000); w.Write(32000); w.Write((short)4); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(length * 4);
            // Frames interleave the caller as the first channel and the outgoing side as the
            // second.
            for (int i = 0; i < length; i++) { w.Write(incoming[i]); w.Write(outgoing[i]); }
            return ms.ToArray();
        }
    }
}
public static class RecordingConsent
{
    /// <summary>
    /// The spoken maximum duration uses the same clamp as CallRecorder, so the announced limit
    /// matches the recorder's capacity; retention is stated within 1 to 30 days.
    /// </summary>
    public static string Text(Settings s) => $"Hier ist der digitale Telefonassistent von {s.Company}. Für die {s.Recording.Purpose} möchten wir das Gespräch mit dem Assistenten aufnehmen und bei Bedarf per E-Mail an unsere zuständige Bearbeitung senden. Die Aufnahme endet spätestens nach {Math.Clamp(s.Recording.MaxSeconds,10,600)} Sekunden oder vor einer Weiterleitung. Sie wird nach {Math.Clamp(s.Recording.RetentionDays,1,30)} Tagen gelöscht. Wenn Sie zustimmen, drücken Sie bitte nach dieser Ansage die Eins. Mit Zwei oder ohne Eingabe geht es ohne Aufnahme weiter.";
    public static async Task<string?> AskAsync(Settings s, ICall call, CancellationToken ct)
    {
        if (!s.Recording.Enabled) return null;
        string text = Text(s);
        // Digits are cleared only after playback, so the wait below reads a key given after the
        // prompt.
        await call.PlayAsync(new Announcement { Id = "recording-consent", Text = text }, ct); call.ClearDigits();
        var key = await call.WaitDigitAsync(TimeSpan.FromSeconds(8), ct);
        // Only 1 counts as consent; 2, any other key or no key returns null. The returned text is
        // the exact wording that was played.
        return key == '1' ? text : null;
    }
}
