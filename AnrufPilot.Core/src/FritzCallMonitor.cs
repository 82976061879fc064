/*
 * Keeps a TCP connection to a FRITZ!Box call monitor and reads it line by line. Each line is
 * semicolon-separated and is turned into a CallSignal event. Calls in progress are tracked by
 * their call id, so a later CONNECT or DISCONNECT reuses the direction and numbers from the
 * earlier RING or CALL. Start launches one background loop, and the loop reconnects on any failure
 * with a growing delay. StatusChanged reports each connection attempt, success, failure and stop.
 * Dispose cancels the loop and waits briefly for it to end.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace AnrufPilot.Core;

public sealed class FritzCallMonitor : IDisposable
{
    private readonly string connectionId;
    private readonly string connectionName;
    private readonly FritzMonitorSettings settings;
    /// <summary>
    /// Entries are added on RING and CALL, or created on CONNECT or DISCONNECT if missing, and
    /// removed on DISCONNECT.
    /// </summary>
    private readonly ConcurrentDictionary<string, State> calls = new();
    private CancellationTokenSource? cts;
    private Task? loop;

    public bool Ready { get; private set; }
    public event Action<CallSignal>? Signal;
    public event Action<bool, string>? StatusChanged;

    public FritzCallMonitor(string connectionId, string connectionName, FritzMonitorSettings settings)
    {
        this.connectionId = connectionId; this.connectionName = connectionName; this.settings = Json.Clone(settings);
    }

    public void Start(CancellationToken parent)
    {
        // A second Start is ignored until Dispose clears loop.
        if (loop != null) return;
        // The linked source is cancelled by either the parent token or Dispose.
        cts = CancellationTokenSource.CreateLinkedTokenSource(parent);
        var token = cts.Token;
        loop = Task.Run(() => RunAsync(token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var delay = 2;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tcp = new TcpClient();
                Status(false, "FRITZ!Box CallMonitor: Verbindung wird aufgebaut …");
                await tcp.ConnectAsync(settings.Host, settings.Port, ct);
                using var stream = tcp.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
                // A successful connect resets the retry delay, so the next failure waits 2 seconds
                // again.
                delay = 2;
                Status(true, $"CallMonitor verbunden · {settings.Host}:{settings.Port}");
                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // A null line means the box closed the stream. Throwing sends this into the
                    // retry path below.
                    if (line is null) throw new IOException("Verbindung beendet");
                    Parse(line);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token stops it. Any other exception,
                // including handler exceptions raised through Emit, triggers a reconnect.
                break;
            }
            catch (Exception ex)
            {
                Status(false, $"CallMonitor nicht erreichbar · {Short(ex.Message)} · erneuter Versuch automatisch");
                try { await Task.Delay(TimeSpan.FromSeconds(delay), ct); }
                catch (OperationCanceledException) { break; }
                // The delay doubles after each failure: 2, 4, 8, 16, then capped at 30 seconds.
                delay = Math.Min(30, delay * 2);
            }
        }
        Status(false, "CallMonitor gestoppt");
    }

    private static string Short(string text) => text.Length <= 100 ? text : text[..100];
    private void Status(bool ready, string text) { Ready = ready; StatusChanged?.Invoke(ready, text); }

    private static DateTimeOffset Stamp(string text)
    {
        // Expects day.month.two-digit-year and 24-hour time, read as local time. An unparsable
        // stamp falls back to the current time.
        if (DateTime.TryParseExact(text, "dd.MM.yy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var dt)) return new DateTimeOffset(dt);
        return DateTimeOffset.Now;
    }

    private void Parse(string raw)
    {
        // Field 0 is the time, 1 the event type and 2 the call id. Lines with fewer fields, an
        // empty id or an unknown type are dropped.
        var p = raw.Split(';');
        if (p.Length < 3) return;
        var time = Stamp(p[0]);
        var type = p[1].Trim().ToUpperInvariant();
        var id = p[2].Trim();
        if (id.Length == 0) return;
        switch (type)
        {
            case "RING":
            {
                // For RING, field 3 is the remote number and field 4 the local number.
                var st = new State { Id = id, Direction = "Eingehend", Remote = p.Length > 3 ? p[3] : "", Local = p.Length > 4 ? p[4] : "", Started = time };
                calls[id] = st;
                Emit(st, "Klingelt", time);
                break;
            }
            case "CALL":
            {
                // For CALL, field 4 is the local number and field 5 the remote number.
                var st = new State { Id = id, Direction = "Ausgehend", Local = p.Length > 4 ? p[4] : "", Remote = p.Length > 5 ? p[5] : "", Started = time };
                calls[id] = st;
                Emit(st, "Wählt", time);
                break;
            }
            case "CONNECT":
            {
                // A CONNECT with no earlier RING or CALL creates an entry with direction
                // "Unbekannt" and takes the remote number from field 4.
                var st = calls.GetOrAdd(id, _ => new State { Id = id, Direction = "Unbekannt", Remote = p.Length > 4 ? p[4] : "", Started = time });
                if (string.IsNullOrWhiteSpace(st.Remote) && p.Length > 4) st.Remote = p[4];
                Emit(st, "Verbunden", time);
                break;
            }
            case "DISCONNECT":
            {
                var st = calls.GetOrAdd(id, _ => new State { Id = id, Direction = "Unbekannt", Started = time });
                // A missing or non-numeric field 3 yields a null duration.
                var duration = p.Length > 3 && int.TryParse(p[3], out var value) ? value : (int?)null;
                Emit(st, "Beendet", time, duration);
                // Removal happens after Emit, so the final event still carries the stored numbers.
                calls.TryRemove(id, out _);
                break;
            }
        }
    }

    /// <summary>
    /// Handlers run synchronously on the reading task.
    /// </summary>
    private void Emit(State st, string state, DateTimeOffset time, int? duration = null)
        => Signal?.Invoke(new CallSignal("FRITZ!Box", connectionId, connectionName, st.Id, st.Direction, state, st.Remote, st.Local, time, duration));

    public void Dispose()
    {
        try { cts?.Cancel(); } catch { }
        // Waits at most 1.2 seconds for the loop to finish before clearing state.
        try { loop?.Wait(1200); } catch { }
        cts?.Dispose(); cts = null; loop = null; Ready = false;
    }

    private sealed class State
    {
        public string Id = "";
        public string Direction = "";
        public string Remote = "";
        public string Local = "";
        public DateTimeOffset Started = DateTimeOffset.UtcNow;
    }
}
