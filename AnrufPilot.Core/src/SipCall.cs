/*
 * Runs one answered SIP call: it owns the RTP session, the outgoing audio queue, the received
 * keys, the optional recording and the transfer to another number. Incoming audio is turned into
 * µ-law and sent to diagnostics, the recorder, InputPcmu subscribers and the in-band key detector.
 * Keys from RTP events and from the detector both pass through EmitDigit into a small channel that
 * WaitDigitAsync reads. Outgoing audio is cut by QueuePcmu into 160-byte frames under audioGate,
 * and the loop started by StartMedia sends one frame or silence every 20 ms. The lifetime token
 * ends the call on hangup, on a sender failure or after MaxCallSeconds.
 */
using System.Linq;
using System.Net;
using System.Threading.Channels;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace AnrufPilot.Core;

// One incoming SIP leg: audio pump, DTMF, announcements,
// playback interruption (barge-in) and transfer via REFER or a bridge.
public sealed class SipCall : ICall, ICallAudio, IDisposable
{
    private readonly SIPUserAgent agent;
    private readonly Settings settings;
    private readonly Repository repo;
    private readonly IAnnouncements announcements;
    private readonly IDispatch dispatch;
    /// <summary>
    /// Same instant at which lifetime cancels itself, so LimitReached turns true when Token is
    /// cancelled by the time limit.
    /// </summary>
    private readonly DateTimeOffset deadline;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds up to 32 unread keys; when it is full, TryWrite in EmitDigit fails and the key is
    /// lost.
    /// </summary>
    private readonly Channel<char> digits = Channel.CreateBounded<char>(32);
    private readonly object audioGate = new();
    /// <summary>
    /// Each entry is 160 bytes of µ-law, which is 20 ms at 8000 samples per second, tagged with the
    /// item it belongs to.
    /// </summary>
    private readonly Queue<(byte[] Data, string ItemId)> frames = new();
    /// <summary>
    /// Bytes of partialItem that do not yet fill a whole frame; they wait for more data or for
    /// FlushInternal.
    /// </summary>
    private readonly List<byte> partial = [];
    private string partialItem = "";
    private string playedItem = "";
    /// <summary>
    /// Milliseconds of playedItem already handed to the sender, counted in 20 ms steps;
    /// InterruptPlayback reports it.
    /// </summary>
    private int playedMs;
    private Task? sender;
    /// <summary>
    /// Starts at uint.MaxValue so the first RTP event is not taken for a repeat.
    /// </summary>
    private uint lastDtmfTimestamp = uint.MaxValue;
    private readonly DtmfDetector inbandDtmf = new();
    private char lastDigit;
    private DateTimeOffset lastDigitAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Set only by a successful REFER; Hangup then leaves the dialog to the exchange and sends no
    /// hangup itself.
    /// </summary>
    private bool transferred;
    private CallRecorder? recorder;
    private RecordingRecord? recordingInfo;
    /// <summary>
    /// The recorder is fed from the RTP receive callback and from the sender task, so every access
    /// takes this lock.
    /// </summary>
    private readonly object recordGate = new();
    private readonly SIPTransport transport;
    private readonly ILicenseAccess license;
    private readonly string called;
    private readonly string connectionId;
    private readonly string connectionName;
    private readonly Action<CallSignal>? signal;
    public event Action<byte[]>? InputPcmu;
    public event Action<char>? Digit;
    public RTPSession Media { get; }
    public string Id { get; }
    public string Caller { get; }
    public CallDiagnostics Diagnostics { get; }
    public CancellationToken Token => lifetime.Token;

    public bool LimitReached => DateTimeOffset.UtcNow >= deadline;

    public SipCall(string id, string caller, string called,
        SIPUserAgent agent, Settings settings, Repository repo,
        IAnnouncements announcements, IDispatch dispatch,
        SIPTransport transport, ILicenseAccess license,
        string connectionId, string connectionName, Action<CallSignal>? signal = null)
    {
        this.transport = transport;
        this.license = license;
        this.called = called;
        this.connectionId = connectionId;
        this.connectionName = connectionName;
        this.signal = signal;
        Id = id;
        Caller = caller;
        this.agent = agent;
        this.settings = settings;
        this.repo = repo;
        this.announcements = announcements;
        this.dispatch = dispatch;
        Diagnostics = new CallDiagnostics(id, caller);
        deadline = DateTimeOffset.UtcNow.AddSeconds(settings.MaxCallSeconds);
        lifetime.CancelAfter(TimeSpan.FromSeconds(settings.MaxCallSeconds));
        // Media is bound to the configured address; IPAddress.Parse throws here if the setting is
        // not a valid address.
        Media = new RTPSession(false, false, false,
            IPAddress.Parse(settings.Sip.BindAddress));
        // Offers PCMU, PCMA and payload type 101 for telephone events 0 to 16.
        Media.addTrack(new MediaStreamTrack(
        [
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA),
            new AudioFormat(101, "telephone-event", 8000, 1, "0-16")
        ]));
        Media.OnRtpPacketReceived += (_, kind, p) =>
        {
            // Only payload types 0 (PCMU) and 8 (PCMA) are used; A-law is converted so that all
            // later code sees µ-law only.
            if (kind == SDPMediaTypesEnum.audio &&
                p.Header.PayloadType is 0 or 8)
            {
                var audio = p.Header.PayloadType == 8
                    ? G711.Convert(p.Payload, true) : p.Payload;
                Diagnostics.Incoming(audio);
                lock (recordGate) recorder?.Add(audio, fromCaller: true);
                InputPcmu?.Invoke(audio);
                var typed = inbandDtmf.Process(audio);
                if (typed is not null) EmitDigit(typed.Value);
            }
        };
        // The packets of one RTP key event share a timestamp, so only the first packet with a new
        // timestamp counts. Event 0 to 9 gives the digit (7 gives '7'), 10 gives '*', 11 gives
        // '#', and 12 to 16 are ignored.
        Media.OnRtpEvent += (_, ev, h) =>
        {
            if (h.Timestamp == lastDtmfTimestamp) return; // detect each key once
            lastDtmfTimestamp = h.Timestamp;
            char key = ev.EventID switch
            {
                < 10 => (char)('0' + ev.EventID),
                10 => '*',
                11 => '#',
                _ => '\0'
            };
            if (key != '\0') EmitDigit(key);
        };
        agent.OnCallHungup += _ => lifetime.Cancel();
    }

    /// <summary>
    /// Both key paths end here, so a key seen by the tone detector and as an RTP event within 300
    /// ms counts once. Example: '5' at 0 ms and again at 120 ms is dropped, and a third '5' at 400
    /// ms passes. A real second press within 300 ms is dropped as well.
    /// </summary>
    private void EmitDigit(char key)
    {
        var now = DateTimeOffset.UtcNow;
        if (key == lastDigit && now - lastDigitAt < TimeSpan.FromMilliseconds(300))
            return; // duplicate (RTP events arrive up to three times)
        lastDigit = key;
        lastDigitAt = now;
        Diagnostics.Digit();
        digits.Writer.TryWrite(key);
        Digit?.Invoke(key);
    }

    /// <summary>
    /// Changes the stored call row only if a row with this Id exists, then reports the status as an
    /// incoming call.
    /// </summary>
    public void SetStatus(string status)
    {
        Diagnostics.Status(status);
        repo.UpdateData(d =>
        {
            var row = d.Calls.Find(x => x.Id == Id);
            if (row is not null) row.Status = status;
        });
        signal?.Invoke(new CallSignal("SIP", connectionId, connectionName,
            Id, "Eingehend", status, Caller, called, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Reads the sending format the session has chosen; the diagnostics show PCMA when A-law was
    /// chosen and PCMU otherwise.
    /// </summary>
    public void StartMedia()
    {
        Diagnostics.Accepted(Media.AudioStream.GetSendingFormat().ID ==
            (int)SDPWellKnownMediaFormatsEnum.PCMA
            ? "G.711 A-law (PCMA)" : "G.711 µ-law (PCMU)");
        sender = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
            // 0xFF is µ-law silence; it is sent on every tick with no frame queued, so the stream
            // never pauses.
            var silence = Enumerable.Repeat((byte)0xFF, 160).ToArray();
            try
            {
                while (await timer.WaitForNextTickAsync(Token))
                {
                    byte[] pcmu;
                    lock (audioGate)
                    {
                        if (frames.TryDequeue(out var frame))
                        {
                            pcmu = frame.Data;
                            // A new item id restarts the count. Example: the third frame of item
                            // "a" leaves playedMs at 60.
                            if (frame.ItemId != playedItem)
                            {
                                playedItem = frame.ItemId;
                                playedMs = 0;
                            }
                            playedMs += 20;
                        }
                        else
                            pcmu = silence;
                    }
                    // The format is checked on every tick, and the µ-law frame is converted to
                    // A-law only at the moment it is sent.
                    var send = Media.AudioStream.GetSendingFormat().ID ==
                        (int)SDPWellKnownMediaFormatsEnum.PCMA
                        ? G711.Convert(pcmu, false) : pcmu;
                    Media.SendAudio(160u, send);
                    Diagnostics.Outgoing(pcmu);
                    lock (recordGate) recorder?.Add(pcmu, fromCaller: false);
                }
            }
            catch (OperationCanceledException) { }
            catch { lifetime.Cancel(); }
        });
    }

    /// <summary>
    /// Example: from an empty remainder, 400 bytes give two frames and leave 80 bytes waiting. A
    /// different itemId first pads and queues the old item's remainder, so no frame holds two
    /// items. Above 3000 queued frames (about 60 s) this throws, and the frames already queued by
    /// the call stay queued.
    /// </summary>
    public void QueuePcmu(byte[] data, string itemId = "")
    {
        lock (audioGate)
        {
            if (partialItem != itemId && partial.Count > 0) FlushInternal();
            partialItem = itemId;
            partial.AddRange(data);
            int index = 0;
            while (partial.Count - index >= 160)
            {
                if (frames.Count > 3000) throw new InvalidOperationException("Audiopuffer voll.");
                frames.Enqueue((partial.GetRange(index, 160).ToArray(), partialItem));
                index += 160;
            }
            if (index > 0) partial.RemoveRange(0, index);
        }
    }

    /// <summary>
    /// Callers must hold audioGate. The remainder is padded with µ-law silence up to 160 bytes; for
    /// example 80 bytes become one frame with 80 bytes of 0xFF.
    /// </summary>
    private void FlushInternal()
    {
        if (partial.Count == 0) return;
        var padded = Enumerable.Repeat((byte)0xFF, 160).ToArray();
        partial.CopyTo(padded, 0);
        frames.Enqueue((padded, partialItem));
        partial.Clear();
    }

    public void FlushAudio()
    {
        lock (audioGate) FlushInternal();
    }

    // Waits until every queued frame has left for the caller.
    public async Task DrainAsync(CancellationToken ct)
    {
        FlushAudio();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            lock (audioGate) if (frames.Count == 0) break;
            await Task.Delay(20, ct);
        }
        await Task.Delay(30, ct);
    }

    // Throws away all audio that has not left yet and reports which item
    // was still playing.
    public (string ItemId, int PlayedMs) InterruptPlayback()
    {
        lock (audioGate)
        {
            frames.Clear();
            partial.Clear();
            var played = (playedItem, playedMs);
            playedItem = "";
            playedMs = 0;
            return played;
        }
    }

    /// <summary>
    /// Queues the announcement one second (8000 bytes) at a time and waits while more than 500
    /// frames are queued, which keeps it far below the 3000-frame limit. Example: 25,000 bytes go
    /// in as 8000, 8000, 8000 and 1000, and DrainAsync pads and sends the last 40 bytes. All chunks
    /// use the empty item id.
    /// </summary>
    public async Task PlayAsync(Announcement announcement, CancellationToken ct)
    {
        var audio = await announcements.GetPcmuAsync(announcement, settings, ct);
        const int Chunk = 8000; // one second
        for (int offset = 0; offset < audio.Length; offset += Chunk)
        {
            ct.ThrowIfCancellationRequested();
            QueuePcmu(audio.AsSpan(offset, Math.Min(Chunk, audio.Length - offset)).ToArray());
            while (true)
            {
                lock (audioGate) if (frames.Count <= 500) break; // stay about 10 s ahead
                await Task.Delay(20, ct);
            }
        }
        await DrainAsync(ct);
    }

    /// <summary>
    /// Discards keys pressed before this point, so a later WaitDigitAsync sees only new presses.
    /// </summary>
    public void ClearDigits()
    {
        while (digits.Reader.TryRead(out _)) { }
    }

    /// <summary>
    /// Returns null when the timeout ends the wait; cancellation of ct itself is not caught and
    /// reaches the caller.
    /// </summary>
    public async Task<char?> WaitDigitAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            return await digits.Reader.ReadAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null; // timeout
        }
    }

    /// <summary>
    /// The number must pass Rules.ValidPhone both as given and with the dial prefix, or nothing
    /// happens. Recording stops before the caller leaves this leg. The SIP URI is the prefixed
    /// number at the configured server, with any "sip:" in the server value removed.
    /// </summary>
    public async Task<bool> TransferAsync(string phone, CancellationToken ct)
    {
        if (!Rules.ValidPhone(phone)) return false;
        var dial = settings.Sip.DialPrefix + phone;
        if (!Rules.ValidPhone(dial)) return false;
        StopRecording();
        Diagnostics.Transfer("Ziel wird angewählt (" + settings.Sip.TransferMethod + ")");
        var target = SIPURI.ParseSIPURI("sip:" + dial + "@" +
            settings.Sip.Server.Replace("sip:", ""));
        // The setting value "Brücke" selects the bridge; every other value uses REFER.
        if (settings.Sip.TransferMethod == "Brücke")
        {
            var ok = await BridgeAsync(target, ct);
            if (!ok) Diagnostics.Transfer("Brücke fehlgeschlagen: Ziel, Wahlrecht und freie Verbindung prüfen");
            return ok;
        }
        signal?.Invoke(new CallSignal("SIP", connectionId, connectionName,
            Id + ":out", "Ausgehend", "Weiterleitung", dial, "", DateTimeOffset.UtcNow));
        try
        {
            // The outcome is stored in transferred so that Hangup and Dispose do not hang up a leg
            // the exchange has taken over.
            transferred = await agent.BlindTransfer(target,
                TimeSpan.FromSeconds(settings.Sip.DialTimeoutSeconds), ct,
                null, settings.Sip.User, settings.Sip.Password);
            Diagnostics.Transfer(transferred
                ? "REFER von Anlage bestätigt; Hörbarkeit am Ziel prüfen"
                : "REFER fehlgeschlagen; Unterstützung und Wahlrecht prüfen");
            signal?.Invoke(new CallSignal("SIP", connectionId, connectionName,
                Id + ":out", "Ausgehend", transferred ? "Übergeben" : "Nicht erreicht",
                dial, "", DateTimeOffset.UtcNow));
            return transferred;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            Diagnostics.Transfer("REFER fehlgeschlagen; Anlage prüfen");
            signal?.Invoke(new CallSignal("SIP", connectionId, connectionName,
                Id + ":out", "Ausgehend", "Fehler", dial, "", DateTimeOffset.UtcNow));
            return false;
        }
    }

    // Brücke: dial the target ourselves and relay audio both ways.
    private async Task<bool> BridgeAsync(SIPURI target, CancellationToken ct)
    {
        // The second leg uses the same transport. Its RTP session offers only PCMU and PCMA, so no
        // key events come from the target.
        var outbound = new SIPUserAgent(transport, null);
        var remote = new RTPSession(false, false, false,
            IPAddress.Parse(settings.Sip.BindAddress));
        remote.addTrack(new MediaStreamTrack([
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA)]));
        using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caller audio waits here for the relay task. At most 100 blocks are kept and the oldest
        // is dropped, so a stalled relay cannot grow memory.
        var audioQueue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(100)
        { FullMode = BoundedChannelFullMode.DropOldest });
        // Each block is copied, so later changes to the array raised by InputPcmu do not change a
        // queued block.
        Action<byte[]> inbound = bytes => audioQueue.Writer.TryWrite(bytes.ToArray());
        Task relay = Task.CompletedTask;
        var statusId = Id + ":bridge";
        var started = DateTimeOffset.UtcNow;
        signal?.Invoke(new CallSignal("SIP", connectionId, connectionName,
            statusId, "Ausgehend", "Wählt", target.User ?? target.ToString(), "",
            started));
        try
        {
            // If ct is cancelled while dialling or bridged, the target leg is hung up; errors from
            // that hangup are ignored.
            using var hookup = ct.Register(() =>
            {
                try { outbound.Hangup(); } catch { }
            });
            // The target hanging up cancels done, which stops the relay and ends the wait below.
            outbound.OnCallHungup += _ => done.Cancel();
            var answered = await outbound.Call(target.ToString(), settings.Sip.User,
                settings.Sip.Password, remote, settings.Sip.DialTimeoutSeconds);
            // Not answered within DialTimeoutSeconds gives false; the finally block still cleans
            // up and reports "Beendet".
            if (!answered)
            {
                signal?.Invoke(new CallSignal("SIP", connectionId, connectionName,
                    statusId, "Ausgehend", "Nicht erreicht",
                    target.User ?? target.ToString(), "", DateTimeOffset.UtcNow));
                return false;
            }
            ct.ThrowIfCancellationRequested();
            signal?.Invoke(new CallSignal("SIP", connectionId, connectionName,
                statusId, "Ausgehend", "Verbunden", target.User ?? target.ToString(), "",
                DateTimeOffset.UtcNow));
            SetStatus("Mit Ziel verbunden (Brücke)");
            Diagnostics.Transfer("Ziel hat angenommen (Brücke); Hörbarkeit an beiden Enden prüfen");
            // Target audio goes through QueuePcmu, so the normal send loop paces it to the caller;
            // A-law is turned into µ-law first.
            remote.OnRtpPacketReceived += (_, kind, p) =>
            {
                if (kind == SDPMediaTypesEnum.audio &&
                    p.Header.PayloadType is 0 or 8)
                    QueuePcmu(p.Header.PayloadType == 8
                        ? G711.Convert(p.Payload, true) : p.Payload);
            };
            InputPcmu += inbound;
            relay = Task.Run(async () =>
            {
                var pacing = new List<byte>();
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
                while (await timer.WaitForNextTickAsync(done.Token))
                {
                    while (audioQueue.Reader.TryRead(out var block))
                        pacing.AddRange(block);
                    // Caps the delay: above 8000 bytes (1 s) only the newest 1600 bytes (200 ms)
                    // are kept. Example: 9000 bytes lose 7400, and 1600 remain.
                    if (pacing.Count > 8000)
                        pacing.RemoveRange(0, pacing.Count - 1600);
                    // With less than one frame buffered, silence is sent and the buffered bytes
                    // wait for the next tick.
                    var frame = pacing.Count >= 160
                        ? pacing.GetRange(0, 160).ToArray()
                        : Enumerable.Repeat((byte)0xFF, 160).ToArray();
                    if (pacing.Count >= 160)
                        pacing.RemoveRange(0, 160);
                    var send = remote.AudioStream.GetSendingFormat().ID ==
                        (int)SDPWellKnownMediaFormatsEnum.PCMA
                        ? G711.Convert(frame, false) : frame;
                    remote.SendAudio(160u, send);
                }
            }, done.Token);
            // Task.Delay(-1) waits until done is cancelled. The inner await rethrows a fault of
            // the relay, which the outer catch turns into false. Cancellation only ends the
            // bridge, and it still returns true.
            try { await await Task.WhenAny(relay, Task.Delay(-1, done.Token)); }
            catch (OperationCanceledException) { }
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Cleanup runs in this order: stop taking caller audio, stop the relay and wait for
            // it, end the target leg, and then drop any target audio still queued for the caller.
            InputPcmu -= inbound;
            done.Cancel();
            try { await relay; } catch { }
            try { outbound.Hangup(); outbound.Close(); } catch { }
            remote.Close("Bridge finished");
            InterruptPlayback();
            // The last signal also carries the whole seconds since dialling began.
            signal?.Invoke(new CallSignal("SIP", connectionId, connectionName,
                statusId, "Ausgehend", "Beendet", target.User ?? target.ToString(), "",
                DateTimeOffset.UtcNow,
                (int)(DateTimeOffset.UtcNow - started).TotalSeconds));
        }
    }

    /// <summary>
    /// Only runs when the assistant is enabled. The license feature checked depends on the engine:
    /// "Lokal" needs ai-local, and any other value needs ai-cloud.
    /// </summary>
    public async Task RunAiAsync(CancellationToken ct)
    {
        if (!settings.Assistant.Enabled) throw new InvalidOperationException("KI-Assistent ist deaktiviert.");
        license.Require(settings.Ai.ConversationEngine == "Lokal"
            ? "ai-local"
            : "ai-cloud");
        var session = new AssistantSession(settings, repo, this, connectionName, called);
        using var aiCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        string jump = "";
        // Only enabled shortcuts marked DuringAi with a single-character key match. A match
        // records its target node and cancels only aiCts, so the call itself goes on.
        Action<char> shortcutHandler = digit =>
        {
            // A configured key leaves the conversation and follows its route.
            var shortcut = settings.Assistant.DtmfShortcuts.FirstOrDefault(x =>
                x.Enabled && x.DuringAi && x.Digit.Length == 1 && x.Digit[0] == digit);
            if (shortcut is null) return;
            jump = shortcut.TargetNode;
            Diagnostics.Status($"Taste {digit}: {shortcut.Name}");
            aiCts.Cancel();
        };
        Digit += shortcutHandler;
        try
        {
            if (settings.Ai.ConversationEngine == "Lokal")
            {
                using var local = new LocalAgent(settings, repo, dispatch, this, this, session);
                await local.RunAsync(aiCts.Token);
            }
            else
            {
                // The cloud engine also needs an API key and today's spend below DailyBudgetUsd,
                // checked once before the agent starts.
                if (string.IsNullOrWhiteSpace(settings.Ai.ApiKey))
                    throw new InvalidOperationException("KI-Zugang fehlt.");
                if (repo.SpendToday(settings.TimeZone) >= settings.Ai.DailyBudgetUsd)
                    throw new InvalidOperationException("Tagesbudget erreicht.");
                using var ai = new RealtimeAgent(settings, repo, dispatch, this, this, session);
                await ai.RunAsync(aiCts.Token, token => PlayAsync(
                    new Announcement { Id = "ki-hinweis", Text = session.Greeting() }, token));
            }
        }
        catch (OperationCanceledException) when (jump.Length > 0 && !ct.IsCancellationRequested)
        {
            // Shortcut requested takeover; all other cancellations pass through.
        }
        finally
        {
            Digit -= shortcutHandler;
            // The session is stored with its own 12-second token, apart from ct, so a cancelled
            // call still gets its conversation saved. Storage errors are ignored.
            try
            {
                using var finish = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                await session.EnsureStoredAsync(finish.Token);
            }
            catch { }
        }
        // Raised only after cleanup, so the caller moves to the shortcut's node with the handler
        // removed and the session stored.
        if (jump.Length > 0) throw new FlowJumpException(jump);
    }

    /// <summary>
    /// Nothing is recorded unless recording is enabled and the consent prompt returns text. That
    /// text is kept with the consent time, and from the moment the recorder exists both directions
    /// feed it.
    /// </summary>
    public async Task PrepareRecordingAsync(CancellationToken ct)
    {
        if (!settings.Recording.Enabled) return;
        var consented = await RecordingConsent.AskAsync(settings, this, ct);
        if (consented is null) return;
        lock (recordGate)
        {
            recordingInfo = new RecordingRecord
            {
                CallId = Id, Caller = Caller, ConsentAt = DateTimeOffset.UtcNow,
                ConsentText = consented
            };
            recorder = new CallRecorder(settings.Recording.MaxSeconds);
        }
    }

    /// <summary>
    /// Recorder and record are taken out under the lock, so the audio paths see null and stop
    /// adding. The slow finish and storage run outside the lock. A second call finds nothing and
    /// returns at once.
    /// </summary>
    private void StopRecording()
    {
        CallRecorder? finishedRecorder;
        RecordingRecord? info;
        lock (recordGate)
        {
            finishedRecorder = recorder;
            info = recordingInfo;
            recorder = null;
            recordingInfo = null;
        }
        if (finishedRecorder is null || info is null) return;
        try
        {
            var wav = finishedRecorder.Finish();
            // Bytes after the 44-byte header are counted as 32000 per second; for example a
            // 320,044-byte file gives 10. A file with only the header is not stored.
            info.Seconds = (wav.Length - 44) / 32000;
            if (wav.Length > 44) repo.StoreRecording(info, wav);
        }
        catch { SetStatus("Aufnahme konnte nicht gespeichert werden"); }
    }

    /// <summary>
    /// After a successful REFER only the local lifetime ends; otherwise this leg is hung up as
    /// well.
    /// </summary>
    public void Hangup()
    {
        if (!transferred) agent.Hangup();
        lifetime.Cancel();
    }

    /// <summary>
    /// Recording is stored first, then the call is hung up, which cancels the sender. The sender
    /// gets up to a second to stop before the media and agent are closed and the token source is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        Diagnostics.Ended();
        StopRecording();
        Hangup();
        try { sender?.Wait(1000); } catch { }
        Media.Close("Call ended");
        agent.Close();
        lifetime.Dispose();
    }
}
