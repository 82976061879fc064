/*
 * Runs a TCP server bound to loopback that local TAPI provider processes connect to. A client must
 * send "HELLO", a tab and the local token as its first line within 5 seconds. It then gets "OK"
 * and the current line list, and may send tab-separated DIAL, ANSWER, DROP, STATUS, EVENTACK and
 * EVENTFAIL lines, which are raised as the Command or Status events. In the other direction,
 * UpdateLines stores the line list, rewrites the connector.ini cache and resends it to every peer,
 * and PublishCall broadcasts one CALL line per call event. The gate lock guards the shared peer
 * list, line list and caller map, while each peer's writer is locked on its own during every
 * write.
 */
using AnrufPilot.Core;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AnrufPilot.CtiClient;

/// <summary>
/// For DIAL the number goes into Value and CallId stays empty; for ANSWER and DROP the call id goes
/// into CallId and Value stays empty.
/// </summary>
internal sealed record LocalTapiCommand(string Command, string LineKey, string CallId, string Value);

internal sealed class LocalTapiBridge : IDisposable
{
    /// <summary>
    /// Cancelled by Dispose, which ends the accept loop and every peer's read loop.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    private readonly object gate = new();
    /// <summary>
    /// Writers of connections that passed the handshake; each writer also serves as the lock for
    /// its own output.
    /// </summary>
    private readonly List<StreamWriter> peers = [];
    private readonly CtiConnectorClientSettings settings;
    /// <summary>
    /// Fallback used by WriteCache when UpdateLines has not set an explicit preferred key.
    /// </summary>
    private readonly Func<string> preferredLineKey;
    private TcpListener? listener;
    private Task? loop;
    private List<CtiLineInfo> lines = [];
    private string explicitPreferredLineKey = "";
    /// <summary>
    /// Maps a call id to the first non-blank formatted incoming caller, so later events of that
    /// call repeat it; the entry is removed once the call reaches an end state.
    /// </summary>
    private readonly Dictionary<string, string> stableIncomingCallers =
        new(StringComparer.Ordinal);

    public LocalTapiBridge(CtiConnectorClientSettings settings, Func<string> preferredLineKey)
    {
        this.settings = Json.Clone(settings);
        this.preferredLineKey = preferredLineKey;
    }

    public event Action<LocalTapiCommand>? Command;
    public event Action<string>? Status;
    /// <summary>
    /// True while at least one peer has completed the handshake.
    /// </summary>
    public bool ProviderConnected
    {
        get { lock (gate) return peers.Count > 0; }
    }

    public void Start()
    {
        // Listens on loopback only, so only processes on this machine can connect.
        listener = new TcpListener(System.Net.IPAddress.Loopback, settings.LocalPort);
        listener.Start();
        // The accept loop is not awaited. The INI cache is written at once so providers can read
        // the port and token before any lines arrive.
        loop = AcceptLoop(cts.Token);
        WriteCache();
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
            try
            {
                // Each client is handled concurrently and is not awaited, so one slow peer never
                // blocks the next accept.
                var tcp = await listener!.AcceptTcpClientAsync(ct);
                _ = Handle(tcp, ct);
            }
            catch (OperationCanceledException) { }
            catch
            {
                // On any other accept error it waits 300 ms rather than retrying in a tight loop.
                try { await Task.Delay(300, ct); } catch { }
            }
    }
    private async Task Handle(TcpClient tcp, CancellationToken ct)
    {
        StreamWriter? writer = null;
        try
        {
            tcp.NoDelay = true;
            var stream = tcp.GetStream();
            // Reader and writer leave the stream open; the connection is closed only by
            // tcp.Dispose in finally.
            var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true);
            writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            using var handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 5-second limit covers only the handshake line. A silent client is cancelled, and
            // the cancellation is caught quietly, closing the socket with no message.
            handshakeTimeout.CancelAfter(TimeSpan.FromSeconds(5));
            // A wrong token or a closed stream (null) gets ERROR AUTH; since the writer was never
            // registered, finally reports no disconnect.
            if (await reader.ReadLineAsync(handshakeTimeout.Token) != "HELLO\t" + settings.LocalToken)
            {
                await writer.WriteLineAsync("ERROR\tAUTH");
                return;
            }
            // Registering before "OK" ensures a call event broadcast right after the handshake
            // already reaches this peer; every write to a peer holds its writer's lock, so "OK"
            // still comes first and lines from several threads never interleave.
            lock (writer)
            {
                lock (gate) peers.Add(writer);
                writer.WriteLine("OK");
            }
            Status?.Invoke("Lokaler TAPI-Provider verbunden · Windows-TAPI kann Rufereignisse empfangen");
            // A new peer receives the current line list right after OK.
            SendLines(writer);
            while (!ct.IsCancellationRequested)
            {
                var lineText = await reader.ReadLineAsync(ct);
                if (lineText is null) break;
                // Fields after the command are Base64; invalid Base64 decodes to an empty string,
                // and lines with unknown commands or too few fields are ignored.
                var p = lineText.Split('\t');
                if (p.Length >= 3 && p[0] == "DIAL")
                    Command?.Invoke(new LocalTapiCommand("DIAL", Unescape(p[1]), "", Unescape(p[2])));
                else if (p.Length >= 3 && p[0] == "ANSWER")
                    Command?.Invoke(new LocalTapiCommand("ANSWER", Unescape(p[1]), Unescape(p[2]), ""));
                else if (p.Length >= 3 && p[0] == "DROP")
                    Command?.Invoke(new LocalTapiCommand("DROP", Unescape(p[1]), Unescape(p[2]), ""));
                else if (p.Length >= 2 && p[0] == "STATUS")
                    Status?.Invoke("TAPI-Provider: " + Unescape(p[1]));
                else if (p.Length >= 3 && p[0] == "EVENTACK")
                    Status?.Invoke("TAPI-Provider hat Ruf " + Unescape(p[1]) + " an Windows-TAPI gemeldet · " + Unescape(p[2]));
                else if (p.Length >= 3 && p[0] == "EVENTFAIL")
                    Status?.Invoke("TAPI-Provider konnte Ruf " + Unescape(p[1]) + " nicht melden · " + Unescape(p[2]));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Status?.Invoke("Lokale TAPI-Bridge: " + e.Message);
        }
        finally
        {
            if (writer is not null)
            {
                // Reports a disconnect only if this writer was still registered, so rejected
                // handshakes and peers already cleared by Dispose stay silent.
                bool registered;
                lock (gate) registered = peers.Remove(writer);
                if (registered) Status?.Invoke("Lokaler TAPI-Provider getrennt · warte auf Windows-TAPI/Drittsoftware");
            }
            try { tcp.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// The list is copied. A null preferred keeps the previous explicit key, whereas an empty or
    /// blank one clears it, so WriteCache falls back to the callback.
    /// </summary>
    public void UpdateLines(List<CtiLineInfo> value, string? preferred = null)
    {
        lock (gate)
        {
            lines = value.ToList();
            if (preferred != null)
                explicitPreferredLineKey = preferred.Trim();
        }
        WriteCache();
        BroadcastLines();
    }

    /// <summary>
    /// Copies only formatting and behaviour flags; LocalPort and LocalToken keep their values from
    /// construction.
    /// </summary>
    public void UpdateFormatting(CtiConnectorClientSettings value)
    {
        lock (gate)
        {
            settings.IncomingRemoveLeading = value.IncomingRemoveLeading;
            settings.IncomingAddPrefix = value.IncomingAddPrefix;
            settings.OutgoingRemoveLeading = value.OutgoingRemoveLeading;
            settings.OutgoingAddPrefix = value.OutgoingAddPrefix;
            settings.ShowBalloonOnRing = value.ShowBalloonOnRing;
            settings.CacheLinesForTapi = value.CacheLinesForTapi;
            settings.PreserveInitialIncomingCaller = value.PreserveInitialIncomingCaller;
        }
    }

    public int PublishCall(CtiCallEvent evt)
    {
        // Number formatting applies only to incoming calls; the called number is always passed
        // unchanged.
        var caller = evt.Direction == "Eingehend"
            ? CtiNumberFormat.Apply(evt.Caller, settings.IncomingRemoveLeading, settings.IncomingAddPrefix)
            : evt.Caller;
        var called = evt.Called;
        // With PreserveInitialIncomingCaller, the caller is pinned per call id: events for call
        // "7" carrying "0301", then "", then "0302" all publish "0301".
        if (evt.Direction == "Eingehend" && settings.PreserveInitialIncomingCaller)
            lock (gate)
                if (stableIncomingCallers.TryGetValue(evt.CallId, out var first))
                    caller = first;
                else if (!string.IsNullOrWhiteSpace(caller))
                    stableIncomingCallers[evt.CallId] = caller;
        // Every field is Base64, so tabs or line breaks inside values cannot break the tab and
        // line framing.
        var delivered = Broadcast("CALL\t" + Escape(evt.CallId) + "\t" + Escape(evt.LineKey) + "\t" + Escape(evt.State) + "\t" + Escape(evt.Direction) + "\t" + Escape(caller) + "\t" + Escape(called));
        // The four end states drop the pinned caller after broadcasting, so a reused call id
        // starts fresh.
        if (evt.Direction == "Eingehend" && evt.State is "Beendet" or "Getrennt" or "Abgebrochen" or "Fehler")
            lock (gate) stableIncomingCallers.Remove(evt.CallId);
        // Counts the peers written without an exception; 0 means no provider received the event.
        return delivered;
    }

    private void BroadcastLines()
    {
        List<StreamWriter> copy;
        lock (gate) copy = peers.ToList();
        foreach (var p in copy) SendLines(p);
    }

    /// <summary>
    /// Sends a LINES header with the count, then one LINE per entry with its index, Base64 key and
    /// name, and 0/1 flags for dial, takeover and hangup. Write errors are swallowed, and the peer
    /// stays registered until its read loop ends.
    /// </summary>
    private void SendLines(StreamWriter w)
    {
        List<CtiLineInfo> snapshot;
        lock (gate) snapshot = lines.ToList();
        try
        {
            lock (w)
            {
                w.WriteLine("LINES\t" + snapshot.Count);
                for (var i = 0; i < snapshot.Count; i++)
                    w.WriteLine("LINE\t" + i + "\t" + Escape(snapshot[i].LineKey) + "\t" + Escape(snapshot[i].Name) + "\t" + (snapshot[i].AllowDial ? 1 : 0) + "\t" + (snapshot[i].AllowTakeover ? 1 : 0) + "\t" + (snapshot[i].AllowHangup ? 1 : 0));
                w.Flush();
            }
        }
        catch { }
    }

    private int Broadcast(string text)
    {
        List<StreamWriter> copy;
        lock (gate) copy = peers.ToList();
        var delivered = 0;
        // Peers are written from a copy taken outside the gate, each under its own lock; a failing
        // peer is skipped and not counted.
        foreach (var p in copy)
            try { lock (p) { p.WriteLine(text); p.Flush(); } delivered++; }
            catch { }
        return delivered;
    }

    /// <summary>
    /// Write failures are ignored, so a missing or locked file never stops the bridge.
    /// </summary>
    private void WriteCache()
    {
        try
        {
            Directory.CreateDirectory(Program.ConnectorDataDirectory);
            var file = Path.Combine(Program.ConnectorDataDirectory, "connector.ini");
            List<CtiLineInfo> snapshot;
            lock (gate) snapshot = lines.ToList();
            var sb = new StringBuilder();
            sb.AppendLine("[Connector]");
            sb.AppendLine("Port=" + settings.LocalPort);
            sb.AppendLine("Token=" + settings.LocalToken);
            sb.AppendLine("DisplayName=FL Client TAPI-Connector");
            // An explicit key from UpdateLines wins over the callback.
            var wanted = (explicitPreferredLineKey.Length > 0 ? explicitPreferredLineKey : (preferredLineKey()?.Trim() ?? ""));
            var chosen = snapshot.FirstOrDefault(x => x.AllowDial
                && x.LineKey.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            // Falls back to the first dial-enabled line only when no key is wanted. A wanted key
            // that matches nothing (for example "X") is still written as is.
            if (chosen is null && wanted.Length == 0)
                chosen = snapshot.FirstOrDefault(x => x.AllowDial);
            sb.AppendLine("DefaultLineKey=" + Ini(chosen?.LineKey ?? wanted));
            sb.AppendLine("Count=" + snapshot.Count);
            for (var i = 0; i < snapshot.Count; i++)
            {
                sb.AppendLine();
                sb.AppendLine("[Line" + i + "]");
                sb.AppendLine("Key=" + Ini(snapshot[i].LineKey));
                // Adds the "FL · " prefix unless the name already starts with it, compared
                // case-insensitively.
                sb.AppendLine("Name=" + Ini(snapshot[i].Name.StartsWith("FL · ", StringComparison.OrdinalIgnoreCase) ? snapshot[i].Name : "FL · " + snapshot[i].Name));
                sb.AppendLine("AllowDial=" + (snapshot[i].AllowDial ? 1 : 0));
                // AllowAnswer is 1 only when the line allows both answering and takeover.
                sb.AppendLine("AllowAnswer=" + ((snapshot[i].AllowAnswer && snapshot[i].AllowTakeover) ? 1 : 0));
                sb.AppendLine("AllowHangup=" + (snapshot[i].AllowHangup ? 1 : 0));
            }
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>
    /// Replaces CR and LF with spaces so a value cannot start a new INI line.
    /// </summary>
    private static string Ini(string v) => v.Replace("\r", " ").Replace("\n", " ");
    /// <summary>
    /// A null value encodes as an empty string.
    /// </summary>
    private static string Escape(string v) => Convert.ToBase64String(Encoding.UTF8.GetBytes(v ?? ""));
    private static string Unescape(string v) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(v)); } catch { return ""; } }
    public void Dispose()
    {
        // Cancels first so the loops stop, then stops the listener to end a pending accept, then
        // closes every registered writer.
        cts.Cancel();
        try { listener?.Stop(); } catch { }
        lock (gate) { foreach (var p in peers) try { p.Dispose(); } catch { } peers.Clear(); }
        cts.Dispose();
    }
}
