namespace AnrufPilot.CtiClient;

using AnrufPilot.Core;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

internal sealed class CtiConnection : IDisposable
{
    private readonly CancellationTokenSource cts = new();
    private readonly ClientSettings settings;
    private readonly object gate = new();
    private TcpClient? tcp;
    private SslStream? tls;
    private StreamReader? reader;
    private StreamWriter? writer;
    private Task? loop;
    private Task? heartbeat;
    private DateTimeOffset lastPongUtc = DateTimeOffset.UtcNow;

    public CtiConnection(ClientSettings settings) => this.settings = Json.Clone(settings);

    public async Task ConnectAsync(int timeoutMs = 2500)
    {
        // Example: 100 becomes 700 and 60000 becomes 10000; the same bound limits both the connect
        // plus TLS step and the wait for the welcome.
        var effectiveTimeout = Math.Clamp(timeoutMs, 700, 10000);
        tcp = new TcpClient { NoDelay = true };
        tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        timeout.CancelAfter(TimeSpan.FromMilliseconds(effectiveTimeout));
        await tcp.ConnectAsync(settings.Server, settings.Port, timeout.Token);
        var presented = "";
        var mismatch = false;
        tls = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) =>
        {
            if (certificate is null) return false;
            using var certificate2 = new X509Certificate2(certificate);
            // The SHA-256 of the raw certificate, as uppercase hex, is recorded even when no
            // fingerprint is stored, so it can be shown for pairing.
            presented = Convert.ToHexString(SHA256.HashData(certificate2.RawData));
            if (string.IsNullOrWhiteSpace(settings.ServerFingerprint)) return true; // bootstrap only
            // The stored value is upper-cased because Convert.ToHexString returns uppercase;
            // lengths must match or the compare fails.
            mismatch = !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(settings.ServerFingerprint.ToUpperInvariant()),
                Encoding.ASCII.GetBytes(presented));
            return !mismatch;
        });
        try
        {
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = settings.Server,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, timeout.Token);
        }
        catch (AuthenticationException) when (mismatch)
        {
            throw new InvalidOperationException("Das TLS-Zertifikat des CTI Servers hat sich geändert. Verbindung aus Sicherheitsgründen gestoppt. Fingerprint am Server prüfen und den Client neu koppeln.");
        }
        // With no stored fingerprint the handshake succeeded only to learn the certificate; the
        // connection stops here and the fingerprint is handed up for confirmation.
        if (string.IsNullOrWhiteSpace(settings.ServerFingerprint)) throw new UntrustedServerException(presented);
        reader = new StreamReader(tls, Encoding.UTF8, false, 8192, true);
        writer = new StreamWriter(tls, new UTF8Encoding(false), 8192, true) { AutoFlush = true };
        await CtiProtocol.WriteAsync(writer, new { type = "hello", token = settings.Token, name = settings.Name, extension = settings.Extension }, cts.Token);
        using var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        helloTimeout.CancelAfter(TimeSpan.FromMilliseconds(effectiveTimeout));
        var welcome = await CtiProtocol.ReadAsync(reader, helloTimeout.Token) ?? throw new InvalidOperationException("Der AnrufPilot hat die CTI-Verbindung vor der Anmeldung beendet.");
        var type = welcome.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
        if (type == "error") throw new InvalidOperationException(welcome.TryGetProperty("message", out var m) ? m.GetString() ?? "CTI-Anmeldung wurde abgelehnt." : "CTI-Anmeldung wurde abgelehnt.");
        if (type != "welcome") throw new InvalidOperationException("Unerwartete Antwort der CTI-Zentrale: " + type);
        // Resetting the pong time here gives the heartbeat a full 45 seconds from login.
        lastPongUtc = DateTimeOffset.UtcNow;
        Message?.Invoke(welcome);
        loop = ReadLoop();
        heartbeat = HeartbeatLoop();
    }

    public event Action<JsonElement>? Message;
    public event Action<string>? Disconnected;

    private async Task ReadLoop()
    {
        string reason = "Verbindung beendet";
        try
        {
            while (!cts.IsCancellationRequested)
            {
                var msg = await CtiProtocol.ReadAsync(reader!, cts.Token);
                if (msg is null) break;
                var type = msg.Value.TryGetProperty("type", out var t) ? t.GetString() : "";
                // Pongs and transport probes are handled here and never reach Message subscribers.
                if (type == "pong") lastPongUtc = DateTimeOffset.UtcNow;
                else if (type == "transport_probe")
                {
                    var nonce = msg.Value.TryGetProperty("nonce", out var n) ? n.GetString() ?? "" : "";
                    if (nonce.Length > 0) Send(new { type = "transport_ack", nonce });
                }
                // The hub drops desks that leave a call unacknowledged, so every call is acked at once
                // with the hub's own CallId, LineKey and State, before anything rewrites them.
                else if (type == "call") { Acknowledge(msg.Value.GetProperty("call")); Message?.Invoke(msg.Value); }
                else Message?.Invoke(msg.Value);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { reason = e.Message; }
        finally { if (!cts.IsCancellationRequested) Disconnected?.Invoke(reason); }
    }

    private async Task HeartbeatLoop()
    {
        try
        {
            while (!cts.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), cts.Token);
                // Three missed 15-second rounds end the link; disposing the socket makes the
                // pending read fail so ReadLoop reports the disconnect.
                if (DateTimeOffset.UtcNow - lastPongUtc > TimeSpan.FromSeconds(45)) {
                    try { tcp?.Dispose(); } catch { }
                    break;
                }
                try { Send(new { type = "ping" }); }
                catch {
                    try { tcp?.Dispose(); } catch { }
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Acknowledge(JsonElement call)
    {
        string Field(string name) => call.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        try { Send(new { type = "event_ack", callId = Field("callId"), lineKey = Field("lineKey"), state = Field("state") }); } catch { }
    }

    public void Send(object value)
    {
        // The lock keeps the heartbeat ping and other senders from interleaving lines on the one
        // TLS stream.
        lock (gate)
        {
            if (writer is null) throw new InvalidOperationException("Keine CTI-Verbindung.");
            writer.WriteLine(CtiProtocol.Serialize(value));
            writer.Flush();
        }
    }

    public void Dispose()
    {
        cts.Cancel();
        try { tcp?.Dispose(); } catch { }
        reader?.Dispose(); writer?.Dispose(); tls?.Dispose();
        cts.Dispose();
    }
}

internal sealed class UntrustedServerException(string fingerprint) : Exception("CTI Server ist noch nicht bestätigt.")
{
    public string Fingerprint { get; } = fingerprint;
}
