/*
 * Two cooperating pieces sit between a telephony connector and a downstream consumer.
 * LocalTapiKeepAlive opens a TAPI line application handle with event notification and holds it
 * until disposal. ConnectorEventStabilizer takes each CtiCallEvent through Handle or
 * ForceTerminate and passes it on through the emit delegate. On the way it groups events whose
 * connector call ID changes into one session with a stable ID, and it drops unknown or orphaned
 * transitions. It can also hold back terminal events so that a quick continuation can cancel them.
 * Sessions, aliases and every Session field are shared with delayed background tasks and are
 * touched only under the gate lock.
 */
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;
using AnrufPilot.Core;

namespace AnrufPilot.CtiClient;

// Hält eine interne Local-TAPI-Leitung offen. Das zuverlässige Starten/Stoppen klassischer Provider
// hängt oft genau daran; dieser Schutz eröffnet bewusst keine externen Anrufe.
internal sealed class LocalTapiKeepAlive : IDisposable
{
    /// <summary>
    /// Copied into a local in Start and passed by ref, so lineInitializeExW can write back the
    /// version it settles on without changing this constant.
    /// </summary>
    private const uint TapiVersion = 0x00020002;
    private const uint UseEvent = 0x00000002;
    /// <summary>
    /// Zero means no open handle. Start uses it to return early, and Dispose uses it to decide
    /// whether to call lineShutdown.
    /// </summary>
    private uint app;

    /// <summary>
    /// Sequential layout with Pack = 1 fixes the field order and packing handed to the native call.
    /// Handles is only written by the native side, and this code never reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct LineInitializeExParams
    {
        public uint dwTotalSize, dwNeededSize, dwUsedSize, dwOptions;
        public nint Handles;
        public uint dwCompletionKey;
    }

    [DllImport("tapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "lineInitializeExW")]
    private static extern int lineInitializeExW(out uint hLineApp, nint hInstance, nint callback,
        string? appName, out uint numDevs, ref uint apiVersion, ref LineInitializeExParams init);

    [DllImport("tapi32.dll", EntryPoint = "lineShutdown")]
    private static extern int lineShutdown(uint hLineApp);

    public uint DeviceCount { get; private set; }
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Calling Start again while a handle is open returns true without re-initializing. A negative
    /// return code is kept in LastError as eight hex digits, for example r = -1 gives
    /// "lineInitializeEx 0xFFFFFFFF", and the method returns false with app left at zero.
    /// </summary>
    public bool Start()
    {
        if (app != 0) return true;
        uint version = TapiVersion;
        var parms = new LineInitializeExParams { dwTotalSize = (uint)Marshal.SizeOf<LineInitializeExParams>(), dwOptions = UseEvent };
        int r = lineInitializeExW(out uint handle, 0, 0, "FL CTI Client Provider Loader", out uint numDevs, ref version, ref parms);
        if (r < 0) { LastError = "lineInitializeEx 0x" + ((uint)r).ToString("X8"); return false; }
        app = handle;
        DeviceCount = numDevs;
        LastError = "";
        return true;
    }

    /// <summary>
    /// The field is cleared before lineShutdown, so a second Dispose does nothing. Any exception
    /// from the native call is swallowed and its return code is ignored.
    /// </summary>
    public void Dispose()
    {
        uint h = app;
        app = 0;
        if (h != 0) { try { lineShutdown(h); } catch { } }
    }
}

internal sealed class ConnectorEventStabilizer : IDisposable
{
    /// <summary>
    /// One logical call that may arrive under several connector call IDs. StableId is the ID sent
    /// downstream, and ControlCallId is the most recent connector ID. The Pending fields describe
    /// at most one held terminal event.
    /// </summary>
    private sealed class Session
    {
        public string StableId = "";
        public string ControlCallId = "";
        public string LineKey = "";
        public int DeviceId;
        public string LineName = "";
        public string Direction = "";
        public string Caller = "";
        public string Called = "";
        /// <summary>
        /// Holds the last state that was not blank or "Unbekannt". An answer continuation sets it
        /// to "Verbunden", and the waiting reannouncement requires it to be "Klingelt".
        /// </summary>
        public string LastMeaningfulState = "";
        public DateTimeOffset? FirstConnected;
        public bool Answered;
        public bool RingingSeen;
        /// <summary>
        /// Set once a session has been reannounced, so it is closed and reopened at most once.
        /// </summary>
        public bool WaitingReannounced;
        public DateTimeOffset Created = DateTimeOffset.Now;
        public DateTimeOffset LastEvent = DateTimeOffset.Now;
        /// <summary>
        /// Non-null while a delayed terminal is scheduled. The background task compares this exact
        /// instance to decide whether it still owns the hold.
        /// </summary>
        public CancellationTokenSource? PendingTerminal;
        public CtiCallEvent? PendingTerminalEvent;
        /// <summary>
        /// True for the short hold on an early drop of a ringing incoming call. False for the final
        /// release delay after an answered call. Only a guarded hold can be resolved by
        /// FindContinuation or by an unknown-state answer continuation.
        /// </summary>
        public bool PendingTerminalIsAnswerGuard;
    }

    /// <summary>
    /// Always emitted as a pair, with CloseOld first and then OpenNew.
    /// </summary>
    private sealed record ReannouncePair(CtiCallEvent CloseOld, CtiCallEvent OpenNew);

    /// <summary>
    /// Guards aliases, sessions, reannounceSerial and all Session fields, both for public calls and
    /// for the delayed terminal tasks.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Maps every connector call ID seen for a session to that session, so several keys can point
    /// to the same Session. Keys compare ordinally and are removed together in RemoveSessionCore.
    /// </summary>
    private readonly Dictionary<string, Session> aliases = new(StringComparer.Ordinal);
    private readonly HashSet<Session> sessions = [];
    private readonly Func<DispatchCompatibilitySettings> settings;
    /// <summary>
    /// The int returned by emit becomes the result of Handle and ForceTerminate. When several
    /// events go out, the codes are combined with Math.Max. Held or dropped events return 1, and
    /// calls after disposal return 0.
    /// </summary>
    private readonly Func<CtiCallEvent, int> emit;
    private readonly Action<string> log;
    private bool disposed;
    /// <summary>
    /// Grows across the whole instance, so each reannounced ID gets a distinct suffix, for example
    /// "A~wait~1" and then "B~wait~2".
    /// </summary>
    private int reannounceSerial;

    public ConnectorEventStabilizer(Func<DispatchCompatibilitySettings> settings, Func<CtiCallEvent, int> emit, Action<string> log)
    { this.settings = settings; this.emit = emit; this.log = log; }

    private static bool Terminal(string state) => state is "Beendet" or "Getrennt" or "Abgebrochen" or "Fehler";
    private static bool Connected(string state) => state is "Verbunden" or "Angenommen";
    private static bool Ringing(string state) => state == "Klingelt";
    private static bool Unknown(string state) => string.IsNullOrWhiteSpace(state) || state == "Unbekannt";
    private static bool HasPartyInfo(CtiCallEvent evt) => !string.IsNullOrWhiteSpace(evt.Caller) || !string.IsNullOrWhiteSpace(evt.Called);

    /// <summary>
    /// Keeps only digits and strips leading zeros so national and international forms can be
    /// compared. For example, "030 1234567" becomes "301234567".
    /// </summary>
    private static string Digits(string value) => new string(value.Where(char.IsDigit).ToArray()).TrimStart('0');

    /// <summary>
    /// A blank or digit-free side matches anything. Otherwise the numbers match if the digits are
    /// equal, or if the last n digits agree, where n = min(7, shorter length) and n is at least 5.
    /// For example, "0301234567" and "+49301234567" both end in "1234567", so they match. "1234"
    /// and "91234" give n = 4 and do not match.
    /// </summary>
    private static bool NumberMatches(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return true;
        var x = Digits(a);
        var y = Digits(b);
        if (x.Length == 0 || y.Length == 0) return true;
        if (x == y) return true;
        int n = Math.Min(7, Math.Min(x.Length, y.Length));
        return n >= 5 && x[^n..] == y[^n..];
    }

    /// <summary>
    /// Looks only at sessions holding an answer-guard terminal on the same direction and line that
    /// were active within windowMs and have compatible numbers. The most recent one wins. This lets
    /// a non-terminal event under a new call ID take over a call whose drop is being held.
    /// </summary>
    private Session? FindContinuation(CtiCallEvent evt, int windowMs)
    {
        var now = DateTimeOffset.Now;
        return sessions
            .Where(s => s.PendingTerminal is not null && s.PendingTerminalIsAnswerGuard &&
                        evt.Direction.Equals(s.Direction, StringComparison.OrdinalIgnoreCase) &&
                        evt.LineKey.Equals(s.LineKey, StringComparison.OrdinalIgnoreCase) &&
                        (now - s.LastEvent).TotalMilliseconds <= windowMs &&
                        NumberMatches(evt.Caller, s.Caller) && NumberMatches(evt.Called, s.Called))
            .OrderByDescending(s => s.LastEvent)
            .FirstOrDefault();
    }

    /// <summary>
    /// Unlike FindContinuation, this considers any session, and the window never falls below 1000
    /// ms. For example, windowMs = 500 is widened to 1000.
    /// </summary>
    private Session? FindActiveMatch(CtiCallEvent evt, int windowMs)
    {
        var now = DateTimeOffset.Now;
        return sessions
            .Where(s => evt.Direction.Equals(s.Direction, StringComparison.OrdinalIgnoreCase) &&
                        evt.LineKey.Equals(s.LineKey, StringComparison.OrdinalIgnoreCase) &&
                        (now - s.LastEvent).TotalMilliseconds <= Math.Max(1000, windowMs) &&
                        NumberMatches(evt.Caller, s.Caller) && NumberMatches(evt.Called, s.Called))
            .OrderByDescending(s => s.LastEvent)
            .FirstOrDefault();
    }

    /// <summary>
    /// For incoming calls the caller kept on the session takes precedence, so a later event cannot
    /// change the displayed caller. Called takes the event's value when it has one and falls back
    /// to the session's.
    /// </summary>
    private CtiCallEvent StableEvent(CtiCallEvent evt, Session s)
    {
        var caller = evt.Direction.Equals("Eingehend", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(s.Caller)
            ? s.Caller : evt.Caller;
        var called = !string.IsNullOrWhiteSpace(evt.Called) ? evt.Called : s.Called;
        return evt with { CallId = s.StableId, Caller = caller, Called = called };
    }

    /// <summary>
    /// Runs under the lock when an answered call really ends. Each other incoming session that has
    /// only rung, is unanswered, has not been reannounced and has no hold gets a "Beendet" event on
    /// its old stable ID and a "Klingelt" event on a new one. StableId is switched immediately and
    /// the aliases stay in place, so later connector events map to the new ID. For example, "A"
    /// becomes "A~wait~1".
    /// </summary>
    private List<ReannouncePair> PrepareWaitingReannouncements(
        Session ended, DateTimeOffset now, DispatchCompatibilitySettings cfg)
    {
        var result = new List<ReannouncePair>();
        if (!cfg.ReannounceWaitingIncomingAfterActiveEnds) return result;
        foreach (var waiting in sessions.Where(x => x != ended &&
            x.Direction.Equals("Eingehend", StringComparison.OrdinalIgnoreCase) &&
            x.RingingSeen && !x.Answered && !x.WaitingReannounced &&
            x.PendingTerminal is null && x.LastMeaningfulState == "Klingelt").ToArray())
        {
            var oldLocal = waiting.StableId;
            var newLocal = oldLocal + "~wait~" +
                (++reannounceSerial).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var close = new CtiCallEvent(oldLocal, waiting.LineKey, waiting.DeviceId, waiting.LineName,
                "Beendet", waiting.Direction, waiting.Caller, waiting.Called, now);
            waiting.StableId = newLocal;
            waiting.WaitingReannounced = true;
            var open = close with { CallId = newLocal, State = "Klingelt", Time = now };
            result.Add(new ReannouncePair(close, open));
            log($"WAITING REANNOUNCE PREPARE · {waiting.ControlCallId} · lokal {oldLocal} → {newLocal} · {waiting.Caller}");
        }
        return result;
    }

    /// <summary>
    /// The result is the highest code returned by emit over all pairs. With no pairs it is 0.
    /// </summary>
    private int EmitWaitingReannouncements(IEnumerable<ReannouncePair> pairs)
    {
        int result = 0;
        foreach (var pair in pairs)
        {
            result = Math.Max(result, emit(pair.CloseOld));
            result = Math.Max(result, emit(pair.OpenNew));
            log("WAITING REANNOUNCE SEND · " + pair.OpenNew.CallId + " · " + pair.OpenNew.Caller);
        }
        return result;
    }

    /// <summary>
    /// Always emits a "Beendet" event unless the stabilizer is disposed. When no session is found,
    /// the event keeps the incoming call ID and numbers. The session is found by alias first and
    /// then by recent match, with any hold cancelled before removal. Emission happens after the
    /// lock is released.
    /// </summary>
    public int ForceTerminate(CtiCallEvent evt)
    {
        var forced = evt with { State = "Beendet" };
        lock (gate)
        {
            if (disposed) return 0;
            if (!aliases.TryGetValue(evt.CallId, out var s)) s = FindActiveMatch(evt, Math.Max(1000, settings().ContinuationWindowMs));
            if (s is not null)
            {
                CancelPending(s, "anderweitig angenommen – endgültig", evt.CallId);
                forced = StableEvent(forced, s);
                RemoveSessionCore(s, cancelPending: false);
                log($"FORCE END OTHER WORKPLACE · {evt.CallId} → {forced.CallId} · {forced.Caller}");
            }
            else log("FORCE END OTHER WORKPLACE · " + evt.CallId + " · keine lokale Sitzung mehr vorhanden");
        }
        return emit(forced);
    }

    /// <summary>
    /// Maps an ID sent downstream, including a reannounced "~wait~" ID, back to the latest
    /// connector call ID. When nothing matches, or the session has a blank ControlCallId, the input
    /// comes back unchanged.
    /// </summary>
    public string ResolveServerCallId(string connectorCallId)
    {
        lock (gate)
        {
            var s = sessions.FirstOrDefault(x => x.StableId.Equals(connectorCallId, StringComparison.Ordinal));
            return s is not null && !string.IsNullOrWhiteSpace(s.ControlCallId)
                ? s.ControlCallId
                : connectorCallId;
        }
    }

    /// <summary>
    /// The fields are cleared before Cancel, so the delayed task's ReferenceEquals check fails even
    /// if it has already passed its delay. ObjectDisposedException is tolerated because the task
    /// disposes its token source in finally.
    /// </summary>
    private void CancelPending(Session session, string why, string callId)
    {
        var cts = session.PendingTerminal;
        if (cts is null) return;
        session.PendingTerminal = null;
        session.PendingTerminalEvent = null;
        session.PendingTerminalIsAnswerGuard = false;
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        log("CANCEL END · " + callId + " · " + why);
    }

    /// <summary>
    /// If a hold is already running, only the event and guard flag are replaced. The original timer
    /// keeps running, and the new delay appears only in the log. The method returns 1 because
    /// nothing is emitted now.
    /// </summary>
    private int ScheduleTerminal(Session session, CtiCallEvent evt, int delay, bool answerGuard)
    {
        var stable = StableEvent(evt, session);
        session.PendingTerminalEvent = stable;
        session.PendingTerminalIsAnswerGuard = answerGuard;
        if (session.PendingTerminal is not null)
        {
            log($"HOLD END UPDATE · {evt.CallId} → {session.StableId} · {evt.State} · {delay} ms");
            return 1;
        }

        var cts = new CancellationTokenSource();
        session.PendingTerminal = cts;
        log($"HOLD END · {evt.CallId} → {session.StableId} · {evt.State} · {delay} ms");
        _ = Task.Run(async () =>
        {
            try
            {
                // A delay of at least 1 ms keeps the hold asynchronous even for small values.
                await Task.Delay(Math.Max(1, delay), cts.Token);
                CtiCallEvent? close = null;
                var waiting = new List<ReannouncePair>();
                lock (gate)
                {
                    // A cancelled or replaced hold returns here without emitting. A newer hold has
                    // a different token source, so the ReferenceEquals test fails for the stale
                    // task.
                    if (disposed || cts.IsCancellationRequested || !ReferenceEquals(session.PendingTerminal, cts)) return;
                    // The newest event stored by a ScheduleTerminal update is sent. The event from
                    // the first call is only a fallback.
                    close = session.PendingTerminalEvent ?? stable;
                    session.PendingTerminal = null;
                    session.PendingTerminalEvent = null;
                    session.PendingTerminalIsAnswerGuard = false;
                    // Eine Ersatzansage darf nur für den echten Frei-Zustand entstehen.
                    // Wird der Puffer durch eine Fortsetzung abgebrochen, existiert der Ruf
                    // fachlich weiter und darf nicht ein zweites Mal angesagt werden.
                    if (!answerGuard) waiting = PrepareWaitingReannouncements(session, DateTimeOffset.Now, settings());
                    RemoveSessionCore(session, cancelPending: false);
                }
                if (close is not null)
                {
                    log("SEND HELD END · " + close.CallId + " · " + close.State);
                    var code = emit(close);
                    if (waiting.Count > 0) code = Math.Max(code, EmitWaitingReannouncements(waiting));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { log("STABILIZER ERROR · " + ex.Message); }
            finally
            {
                // The fields are cleared only when they still belong to this task, so a stale task
                // cannot wipe a newer hold. The token source is disposed here in every path.
                lock (gate)
                {
                    if (ReferenceEquals(session.PendingTerminal, cts))
                    {
                        session.PendingTerminal = null;
                        session.PendingTerminalEvent = null;
                        session.PendingTerminalIsAnswerGuard = false;
                    }
                }
                cts.Dispose();
            }
        });

        return 1;
    }

    /// <summary>
    /// When StabilizeAnswerTransition is off, events pass through unchanged. Otherwise a session is
    /// found by alias or, with MergeReplacementCallId, by replacement matching. Orphaned terminal
    /// and unknown events are dropped. Session data is refreshed, and then the event is passed
    /// through, turned into an answer continuation, or ended immediately or after a delay.
    /// </summary>
    public int Handle(CtiCallEvent evt)
    {
        var cfg = settings();
        if (!cfg.StabilizeAnswerTransition) return emit(evt);
        var now = DateTimeOffset.Now;
        bool terminal = Terminal(evt.State);
        bool unknown = Unknown(evt.State);

        lock (gate)
        {
            if (disposed) return 0;
            aliases.TryGetValue(evt.CallId, out var session);
            if (session is null && !terminal && cfg.MergeReplacementCallId)
                session = FindContinuation(evt, Math.Max(500, cfg.ContinuationWindowMs));
            if (session is null && terminal && cfg.MergeReplacementCallId)
                session = FindActiveMatch(evt, Math.Max(500, cfg.ContinuationWindowMs));

            // Reine Neben-/Übergangsmeldungen ohne zuvor gemeldeten Ruf früh verwerfen.
            if (session is null && terminal)
            {
                log($"DROP UNKNOWN END · {evt.CallId} · {evt.LineKey} · {evt.State} · kein zuvor gemeldeter Ruf");
                return 1;
            }
            if (session is null && unknown && cfg.SuppressUnknownTransition)
            {
                log("DROP UNKNOWN STATE · " + evt.CallId + " · Übergangsmeldung ohne aktiven Ruf");
                return 1;
            }

            // The first event of a call seeds the session. An unknown first state leaves
            // LastMeaningfulState blank, and the ringing and answered flags come from the first
            // state.
            if (session is null)
            {
                session = new Session
                {
                    StableId = evt.CallId,
                    ControlCallId = evt.CallId,
                    LineKey = evt.LineKey,
                    DeviceId = evt.DeviceId,
                    LineName = evt.LineName,
                    Direction = evt.Direction,
                    Caller = evt.Caller,
                    Called = evt.Called,
                    LastMeaningfulState = unknown ? "" : evt.State,
                    Created = now,
                    LastEvent = now,
                    RingingSeen = Ringing(evt.State),
                    Answered = Connected(evt.State),
                    FirstConnected = Connected(evt.State) ? now : null
                };
                sessions.Add(session);
                aliases[evt.CallId] = session;
            }
            else if (!aliases.ContainsKey(evt.CallId))
            {
                aliases[evt.CallId] = session;
                log($"MERGE · neue Call-ID {evt.CallId} → stabil {session.StableId} · {evt.LineKey} · {evt.State}");
            }

            if (session is null) return emit(evt);
            // Caller and Called keep the first non-blank value seen. ControlCallId, LineKey,
            // DeviceId and Direction always take the latest event's values.
            if (!string.IsNullOrWhiteSpace(evt.Caller) && string.IsNullOrWhiteSpace(session.Caller)) session.Caller = evt.Caller;
            if (!string.IsNullOrWhiteSpace(evt.Called) && string.IsNullOrWhiteSpace(session.Called)) session.Called = evt.Called;
            session.ControlCallId = evt.CallId;
            session.LineKey = evt.LineKey;
            session.DeviceId = evt.DeviceId;
            if (!string.IsNullOrWhiteSpace(evt.LineName)) session.LineName = evt.LineName;
            session.Direction = evt.Direction;
            session.LastEvent = now;

            if (!terminal)
            {
                // With a guarded hold pending and UnknownMeansAnswerContinuation set, a blank or
                // "Unbekannt" state counts as the pickup. The hold is cancelled, the session is
                // marked answered, and either a synthetic "Verbunden" is sent or nothing is.
                // Without a hold and with SuppressUnknownTransition off, the unknown state falls
                // through and is passed on.
                if (unknown)
                {
                    if (session.PendingTerminal is not null && session.PendingTerminalIsAnswerGuard &&
                        cfg.UnknownMeansAnswerContinuation)
                    {
                        CancelPending(session, "Abheben-Fortsetzung erkannt", evt.CallId);
                        session.Answered = true;
                        session.FirstConnected ??= now;
                        session.LastMeaningfulState = "Verbunden";
                        log($"ANSWER CONTINUATION · {evt.CallId} → {session.StableId} · leere/Unbekannt-Meldung nicht weitergegeben");
                        if (cfg.SendConnectedOnAnswerContinuation)
                        {
                            var synth = StableEvent(evt with { State = "Verbunden", Caller = session.Caller, Called = session.Called, Time = now }, session);
                            log("SEND SYNTH CONNECTED · " + synth.CallId + " · " + synth.Caller);
                            return emit(synth);
                        }
                        return 1;
                    }

                    if (cfg.SuppressUnknownTransition)
                    {
                        log($"DROP UNKNOWN STATE · {evt.CallId} → {session.StableId} · Drittsoftware bleibt auf letztem stabilen Zustand");
                        return 1;
                    }
                }

                // Any non-terminal event that reaches this point cancels a pending hold of either
                // kind.
                if (session.PendingTerminal is not null) CancelPending(session, "echte Fortsetzung erkannt", evt.CallId);
                if (Connected(evt.State))
                {
                    session.Answered = true;
                    session.FirstConnected ??= now;
                }
                if (Ringing(evt.State)) session.RingingSeen = true;
                if (!unknown) session.LastMeaningfulState = evt.State;
                var passThrough = StableEvent(evt, session);
                log($"SEND · {evt.CallId} → {passThrough.CallId} · {evt.State} · {passThrough.Caller}");
                return emit(passThrough);
            }

            var final = StableEvent(evt, session);
            // Answered calls use the final release delay, clamped to 0 to 2000 ms. For example,
            // 5000 becomes 2000 and -1 becomes 0. At 0, the end and any waiting reannouncements
            // are sent at once.
            if (session.Answered || Connected(session.LastMeaningfulState) || session.FirstConnected is not null)
            {
                var delay = Math.Clamp(cfg.FinalReleaseDelayMs, 0, 2000);
                if (delay > 0) return ScheduleTerminal(session, final, delay, answerGuard: false);

                var waiting = PrepareWaitingReannouncements(session, now, cfg);
                RemoveSessionCore(session, cancelPending: true);
                log($"SEND REAL END · {evt.CallId} → {final.CallId} · {evt.State}");
                var code = emit(final);
                if (waiting.Count > 0) code = Math.Max(code, EmitWaitingReannouncements(waiting));
                return code;
            }

            // Eingehende Rufe sind die kritischen Abheben-Fälle. Ein frühes „DropCall“ ohne
            // vorher beantworteten TAPI-Zustand kann artifiziell sein und wird für eine kurze
            // Fortsetzung zurückgehalten. Ausgehende Rufe bleiben unverändert.
            if (session.Direction.Equals("Eingehend", StringComparison.OrdinalIgnoreCase) && session.RingingSeen && cfg.ReleaseDelayMs > 0)
                return ScheduleTerminal(session, evt, Math.Clamp(cfg.ReleaseDelayMs, 100, 5000), answerGuard: true);

            // This covers outgoing calls, incoming calls that never rang, and the case where
            // ReleaseDelayMs is 0. They end at once with the stable ID.
            var passTerminal = StableEvent(evt, session);
            RemoveSessionCore(session, cancelPending: true);
            log($"SEND END · {evt.CallId} → {passTerminal.CallId} · {evt.State}");
            return emit(passTerminal);
        }
    }

    /// <summary>
    /// Removes the session and every alias pointing to it. Callers pass cancelPending: false when
    /// they have already cleared the hold themselves.
    /// </summary>
    private void RemoveSessionCore(Session session, bool cancelPending)
    {
        if (cancelPending && session.PendingTerminal is not null)
        {
            var cts = session.PendingTerminal;
            session.PendingTerminal = null;
            session.PendingTerminalEvent = null;
            session.PendingTerminalIsAnswerGuard = false;
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }
        sessions.Remove(session);
        foreach (var alias in aliases.Where(x => ReferenceEquals(x.Value, session)).Select(x => x.Key).ToArray()) aliases.Remove(alias);
    }

    /// <summary>
    /// Cancels every pending hold and forgets all sessions, but leaves the stabilizer usable.
    /// Cancelled tasks either stop inside Task.Delay or hit the IsCancellationRequested check, so
    /// they emit nothing.
    /// </summary>
    public void Reset()
    {
        lock (gate)
        {
            foreach (var session in sessions) if (session.PendingTerminal is not null)
            {
                try { session.PendingTerminal.Cancel(); } catch (ObjectDisposedException) { }
            }
            aliases.Clear();
            sessions.Clear();
        }
        log("RESET · Zustandsfilter geleert");
    }

    /// <summary>
    /// Works like Reset and also sets disposed. After that, Handle and ForceTerminate return 0 and
    /// delayed tasks exit without emitting. Each task disposes its own token source.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            foreach (var session in sessions) if (session.PendingTerminal is not null)
            {
                try { session.PendingTerminal.Cancel(); } catch (ObjectDisposedException) { }
            }
            aliases.Clear();
            sessions.Clear();
        }
    }
}
