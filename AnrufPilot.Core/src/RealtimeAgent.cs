/*
 * Runs one phone call against a realtime AI voice endpoint over a WebSocket and hands the model's
 * tool calls to the repository, dispatch, call and session objects. RunAsync connects and sends
 * the session configuration, then waits for the server's acknowledgement before it subscribes to
 * caller audio. Three loops then run together: ReadAsync turns server events into playback, cost
 * records and tool tasks, InputAsync batches caller audio upstream, and BudgetAsync watches daily
 * spend. Whichever loop ends first ends the call. Tool handlers share the muted and responding
 * flags with the loops, so audio is suppressed while the agent speaks or waits for a key press
 * itself.
 */
using System.Net.WebSockets;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace AnrufPilot.Core;

/// <summary>
/// Built once per call and meant to be run once: the socket, the channel and the configured signal
/// are not reset between runs.
/// </summary>
public sealed class RealtimeAgent(Settings settings, Repository repo, IDispatch dispatch, ICall call, ICallAudio audio, AssistantSession session) : IDisposable
{
    /// <summary>
    /// One socket per agent; ReadAsync is its only reader and every write goes through SendAsync.
    /// </summary>
    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// sendGate keeps socket writes from overlapping, since the reader loop, the input loop and
    /// tool tasks all send. toolGate lets only one tool handler run at a time.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1), toolGate = new(1, 1);
    /// <summary>
    /// Holds up to 200 caller audio chunks between the audio callback and InputAsync. OnAudio
    /// writes without waiting, so a full queue cancels the session instead of blocking the
    /// callback.
    /// </summary>
    private readonly Channel<byte[]> input = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(200) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// call_id values already dispatched, so a repeated arguments event does not run the same tool
    /// twice.
    /// </summary>
    private readonly HashSet<string> handled = [];
    /// <summary>
    /// Running tool tasks, locked on itself, so RunAsync can await them at shutdown.
    /// </summary>
    private readonly List<Task> toolTasks = [];
    /// <summary>
    /// Completed by the session.updated event and faulted by an error event. Continuations run
    /// asynchronously so they do not execute inside the reader loop.
    /// </summary>
    private readonly TaskCompletionSource configured = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? linked;
    /// <summary>
    /// muted drops caller audio and AI audio while a tool speaks or transfers. responding is true
    /// between response.created and response.done and gates new response requests.
    /// </summary>
    private volatile bool muted, responding;
    /// <summary>
    /// Counts every tool call of this agent, including failed ones, for the limit in
    /// HandleToolAsync.
    /// </summary>
    private int toolCount;
    /// <summary>
    /// The taxi order prepared in this call, kept so a repeated prepare_booking reuses its Id or is
    /// refused once submitted.
    /// </summary>
    private Order? draft;

    /// <summary>
    /// Returns or throws when the call ends, whether by hangup, cancellation, server error, socket
    /// close or the daily budget. beforeListen runs after configuration but before caller audio is
    /// read.
    /// </summary>
    public async Task RunAsync(CancellationToken ct, Func<CancellationToken, Task>? beforeListen = null)
    {
        linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The 12-second limit applies only to the connect; the linked token stays open for the
            // rest of the call.
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            socket.Options.SetRequestHeader("Authorization", "Bearer " + settings.Ai.ApiKey);
            // Turns the configured HTTPS API base into the WebSocket scheme; the base is expected
            // to end with a slash, as "realtime" is appended directly.
            var baseUri = settings.Ai.ApiBase.Replace("https://", "wss://");
            await socket.ConnectAsync(new Uri(baseUri + "realtime?model=" + Uri.EscapeDataString(settings.Ai.Model)), timeout.Token);
        }
        // The reader starts before session.update is sent so the session.updated reply, or an
        // error, can complete the configured signal.
        var read = ReadAsync(linked.Token);
        var instructions = AssistantPrompt.Build(settings) + session.BuildPrompt() + " Die KI-Begrüßung wurde bereits abgespielt. Vermeide eine zweite Begrüßung. Verwende lookup_knowledge für Firmenwissen, create_callback für Rückrufwünsche und prepare_booking ausschließlich bei Taxi-Fahrtanfragen. Eine Buchung nie vor accepted=true bestätigen.";
        Task write = Task.CompletedTask, budget = Task.CompletedTask;
        try
        {
            // Both directions use the audio/pcmu format. Server-side voice detection starts
            // responses and interrupts them on new speech. The token limit is clamped, e.g. 5000
            // becomes 1000 and 50 becomes 100.
            await SendAsync(new { type = "session.update", session = new { type = "realtime", model = settings.Ai.Model, instructions, output_modalities = new[] { "audio" }, max_output_tokens = Math.Clamp(settings.Ai.MaxOutputTokens, 100, 1000), audio = new { input = new { format = new { type = "audio/pcmu" }, turn_detection = new { type = "server_vad", threshold = .5, prefix_padding_ms = 300, silence_duration_ms = 600, create_response = true, interrupt_response = true } }, output = new { format = new { type = "audio/pcmu" }, voice = settings.Ai.Voice } }, tools = Tools(), tool_choice = "auto" } }, linked.Token);
            // Throws on a 12-second timeout or if an error event faulted the signal. Either exit
            // still runs the finally block.
            await configured.Task.WaitAsync(TimeSpan.FromSeconds(12), ct);
            if (beforeListen is not null) await beforeListen(ct);
            audio.InputPcmu += OnAudio;
            write = InputAsync(linked.Token);
            budget = BudgetAsync(linked.Token);
            // The outer await gets the first loop to finish and the inner await rethrows its
            // exception, e.g. the budget error. A normal return after cancellation ends the call
            // quietly.
            await await Task.WhenAny(read, write, budget);
        }
        finally
        {
            // Aborting the socket unblocks a pending ReceiveAsync; unsubscribing first stops
            // further writes into the queue.
            audio.InputPcmu -= OnAudio; linked.Cancel(); socket.Abort();
            // Loop failures were already surfaced above, so they are ignored here; only completion
            // matters before tools are awaited.
            try { await Task.WhenAll(read, write, budget); } catch { }
            Task[] pending;
            // The list is copied under its lock because the reader may still add to it while
            // shutting down.
            lock (toolTasks) pending = [.. toolTasks];
            try { await Task.WhenAll(pending); } catch { }
        }
    }
    /// <summary>
    /// ToArray copies the chunk, so the audio source may reuse its buffer. A muted agent discards
    /// input before it is queued.
    /// </summary>
    private void OnAudio(byte[] bytes) { if (muted) return; if (!input.Writer.TryWrite(bytes.ToArray())) linked?.Cancel(); }
    private async Task InputAsync(CancellationToken ct)
    {
        // Chunks are batched to at least 800 bytes per append; at μ-law's 8000 one-byte samples
        // per second that is about 100 ms. A remainder under 800 bytes waits for more input.
        var buffer = new List<byte>(1024);
        while (await input.Reader.WaitToReadAsync(ct)) while (input.Reader.TryRead(out var chunk))
        {
            // Audio queued before a mute is discarded together with any partial batch.
            if (muted) { buffer.Clear(); continue; }
            buffer.AddRange(chunk);
            if (buffer.Count >= 800) { var bytes = buffer.ToArray(); buffer.Clear(); await SendAsync(new { type = "input_audio_buffer.append", audio = Convert.ToBase64String(bytes) }, ct); }
        }
    }
    /// <summary>
    /// Checks today's recorded spend every 1.5 seconds. Reaching the limit throws and so ends the
    /// call through RunAsync.
    /// </summary>
    private async Task BudgetAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(1500, ct);
            if (repo.SpendToday(settings.TimeZone) >= settings.Ai.DailyBudgetUsd) throw new InvalidOperationException("KI-Tagesbudget erreicht.");
        }
    }
    /// <summary>
    /// Serializes before taking the gate so only the socket write is serialized; a cancelled wait
    /// never holds the gate.
    /// </summary>
    private async Task SendAsync(object data, CancellationToken ct) { var bytes = JsonSerializer.SerializeToUtf8Bytes(data); await sendGate.WaitAsync(ct); try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct); } finally { sendGate.Release(); } }
    private async Task ReadAsync(CancellationToken ct)
    {
        // Messages arrive in fragments that are joined in a MemoryStream until EndOfMessage. The
        // whole message may not exceed 4 MiB.
        var buffer = new byte[32768];
        while (!ct.IsCancellationRequested)
        {
            using var ms = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                // A close frame from the server ends the call as an I/O error.
                if (result.MessageType == WebSocketMessageType.Close) throw new IOException("KI-Verbindung beendet.");
                ms.Write(buffer, 0, result.Count);
                if (ms.Length > 4 * 1024 * 1024) throw new IOException("KI-Nachricht zu groß.");
                if (result.EndOfMessage) break;
            }
            using var doc = JsonDocument.Parse(ms.ToArray());
            var e = doc.RootElement;
            switch (e.GetProperty("type").GetString())
            {
                case "response.function_call_arguments.done":
                    {
                        var id = e.GetProperty("call_id").GetString()!;
                        // A call_id seen before is ignored.
                        if (!handled.Add(id)) break;
                        var name = e.GetProperty("name").GetString()!;
                        var args = e.GetProperty("arguments").GetString() ?? "{}";
                        // Not awaited so the reader keeps processing audio and events while the
                        // tool runs; the result is sent from the task itself.
                        var task = HandleToolAsync(id, name, args, ct);
                        lock (toolTasks) toolTasks.Add(task);
                        break;
                    }
                // Clears responding so waiting tool tasks may request the next response. Usage,
                // when present, is priced by Estimate and booked against this call.
                case "response.done":
                    responding = false;
                    if (e.GetProperty("response").TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                        repo.AddUsage(call.Id, Estimate(usage, settings.Ai), settings.TimeZone);
                    break;
                case "response.created":
                    responding = true;
                    break;
                // The item id goes with the audio so a later interruption can report which item
                // was cut off.
                case "response.output_audio.delta":
                    if (muted) break;
                    audio.QueuePcmu(Convert.FromBase64String(e.GetProperty("delta").GetString()!), e.GetProperty("item_id").GetString() ?? "");
                    break;
                case "response.output_audio.done":
                    if (!muted) audio.FlushAudio();
                    break;
                // Caller speech interrupts playback. The truncate tells the server how many
                // milliseconds of the item were actually played, so its transcript matches what
                // the caller heard. An empty item id means nothing was playing.
                case "input_audio_buffer.speech_started":
                    if (muted) break;
                    var (item, played) = audio.InterruptPlayback();
                    if (item.Length > 0) await SendAsync(new { type = "conversation.item.truncate", item_id = item, content_index = 0, audio_end_ms = played }, ct);
                    break;
                case "session.updated": configured.TrySetResult(); break;
                // The two ignored codes come from asking for or cancelling a response at the wrong
                // moment, which HandleToolAsync's response.create can cause. Any other error
                // faults configuration and ends the reader.
                case "error":
                    var err = e.GetProperty("error");
                    var code = err.TryGetProperty("code", out var codeElement) ? codeElement.GetString() : "";
                    if (code is "response_cancel_not_active" or "conversation_already_has_active_response") break;
                    configured.TrySetException(new InvalidOperationException("KI-Konfiguration oder Zugang abgelehnt: " + code));
                    throw new InvalidOperationException("KI meldet Fehler: " + code);
            }
        }
    }
    /// <summary>
    /// Prices one usage object in currency units from per-million-token rates. The totals serve as
    /// text counts unless detail objects are present, which then supply both audio and text counts.
    /// Example: input details 2000 audio and 500 text, output details 1000 audio and 0 text, rates
    /// 32/64/4/16 give (64000+64000+2000)/1e6 = 0.13.
    /// </summary>
    public static decimal Estimate(JsonElement usage, AiSettings c)
    {
        // A missing property or one that is not an integer counts as zero.
        long Count(JsonElement e, string n) => e.TryGetProperty(n, out var p) && p.TryGetInt64(out var v) ? v : 0;
        long audioIn = 0, audioOut = 0, textIn = Count(usage, "input_tokens"), textOut = Count(usage, "output_tokens");
        if (usage.TryGetProperty("input_token_details", out var inp)) { audioIn = Count(inp, "audio_tokens"); textIn = Count(inp, "text_tokens"); }
        if (usage.TryGetProperty("output_token_details", out var outp)) { audioOut = Count(outp, "audio_tokens"); textOut = Count(outp, "text_tokens"); }
        return (audioIn * c.AudioInputPerMillion + audioOut * c.AudioOutputPerMillion + textIn * c.TextInputPerMillion + textOut * c.TextOutputPerMillion) / 1_000_000m;
    }
    /// <summary>
    /// Runs one tool, turns its result or failure into a function_call_output, and then asks the
    /// model to continue. Exceptions become ok=false results so the model can explain them to the
    /// caller; only cancellation of the call sends nothing.
    /// </summary>
    private async Task HandleToolAsync(string id, string name, string args, CancellationToken ct)
    {
        await toolGate.WaitAsync(ct);
        object result;
        try
        {
            // The counter rises before parsing, so invalid calls count too; the 21st call of a
            // conversation fails.
            if (++toolCount > 20) throw new InvalidOperationException("Zu viele Werkzeugaufrufe. Bitte zur Zentrale verbinden.");
            using var doc = JsonDocument.Parse(args); var a = doc.RootElement;
            result = name switch
            {
                "lookup_knowledge" => new { found = Rules.Knowledge(repo.Settings, a.GetProperty("query").GetString() ?? "") },
                "capture_fields" => Capture(a),
                "execute_configured_command" => await ExecuteConfiguredAsync(a, ct),
                "prepare_booking" => await PrepareAsync(a, ct),
                "create_callback" => Callback(a),
                "transfer_to_human" => await TransferAsync(ct),
                "suggest_knowledge" => Suggest(a),
                "end_call" => await EndAsync(a, ct),
                _ => throw new InvalidOperationException("Werkzeug nicht erlaubt.")
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex) { result = new { ok = false, message = ex is HttpRequestException ? "Verbindung fehlgeschlagen; keine Buchungszusage geben." : ex.Message }; }
        finally { muted = false; toolGate.Release(); }
        // A tool such as end_call or a transfer may have cancelled the session, and then no result
        // is sent.
        if (ct.IsCancellationRequested) return;
        try
        {
            await SendAsync(new { type = "conversation.item.create", item = new { type = "function_call_output", call_id = id, output = JsonSerializer.Serialize(result) } }, ct);
            // Waits at most 100 × 30 ms = 3 seconds for the current response to finish. A request
            // sent while one is active is answered by the error code the reader ignores.
            for (var i = 0; i < 100 && responding; i++) await Task.Delay(30, ct);
            await SendAsync(new { type = "response.create" }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
    /// <summary>
    /// Entries lacking a key or value, or with either empty, are skipped. The reply tells the model
    /// which required field to ask for next, or empty strings when none remains.
    /// </summary>
    private object Capture(JsonElement a)
    {
        var values = new List<KeyValuePair<string, string>>();
        if (a.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Array)
            foreach (var item in fields.EnumerateArray())
            {
                var key = item.TryGetProperty("key", out var keyElement) ? keyElement.GetString() ?? "" : "";
                var value = item.TryGetProperty("value", out var valueElement) ? valueElement.GetString() ?? "" : "";
                if (key.Length > 0 && value.Length > 0) values.Add(new(key, value));
            }
        var captured = session.Capture(values);
        var next = session.NextRequired();
        return new { ok = true, captured, next_key = next?.Key ?? "", next_question = next?.Question ?? "" };
    }
    /// <summary>
    /// Only a JSON true counts as confirmed; a string "true" does not. If the command ends the
    /// call, the agent hangs up and stops all loops.
    /// </summary>
    private async Task<object> ExecuteConfiguredAsync(JsonElement a, CancellationToken ct)
    {
        var commandId = a.TryGetProperty("command_id", out var c) ? c.GetString() ?? "" : "";
        var note = a.TryGetProperty("note", out var n) ? n.GetString() ?? "" : "";
        var confirmed = a.TryGetProperty("confirmed", out var cf) && cf.ValueKind == JsonValueKind.True;
        var execution = await session.ExecuteAsync(commandId, note, confirmed, ct);
        if (execution.End) { call.Hangup(); linked?.Cancel(); }
        return new { ok = execution.Ok, message = execution.Message, ended = execution.End };
    }
    /// <summary>
    /// Outside the Taxi business mode the model is redirected to create_callback.
    /// </summary>
    private async Task<object> PrepareAsync(JsonElement a, CancellationToken ct)
    {
        if (settings.BusinessMode != "Taxi") return new { ok = false, message = "Für allgemeine Anliegen create_callback verwenden." };
        // Once an order is ready, sent, accepted or unclear, a repeated tool call only reports its state,
        // so one call can never submit two rides. A draft in any other state is overwritten below
        // under the same Id.
        if (draft?.State is OrderState.Bereit or OrderState.Senden or OrderState.Angenommen or OrderState.Unklar)
            return new { accepted = draft.State == OrderState.Angenommen, state = draft.State.ToString(), message = "Für dieses Gespräch existiert bereits eine Übertragung. Keine zweite Fahrt anlegen." };
        // A draft that may still be replaced keeps its Id, so the repository overwrites the same
        // order. A missing required property throws and reaches the model as an error message.
        var order = new Order { Id = draft?.Id ?? "FL-" + Guid.NewGuid().ToString("N"), CallId = call.Id, Name = a.GetProperty("name").GetString() ?? "", Phone = a.GetProperty("phone").GetString() ?? "", Pickup = Address("pickup"), Destination = Address("destination"), Passengers = a.GetProperty("passengers").GetInt32(), Note = a.TryGetProperty("note", out var note) ? note.GetString() ?? "" : "" };
        // The format is exact: seconds or a space instead of the T make the call fail.
        if (!DateTime.TryParseExact(a.GetProperty("pickup_time").GetString(), "yyyy-MM-ddTHH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var pickup))
            throw new InvalidOperationException("Abholzeit mit Datum als yyyy-MM-ddTHH:mm angeben.");
        order.PickupLocal = pickup;
        // Values go into the session before validation, so they stay recorded even if the order is
        // rejected.
        session.Capture(new[] { new KeyValuePair<string,string>("name", order.Name), new("phone", order.Phone), new("pickup_time", pickup.ToString("dd.MM.yyyy HH:mm")), new("pickup", order.Pickup.ToString()), new("destination", order.Destination.ToString()), new("passengers", order.Passengers.ToString()), new("note", order.Note) });
        var errors = order.Validate().ToList(); if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
        // Compares the local pickup time with the current time converted to the configured zone.
        if (pickup < Rules.Local(DateTimeOffset.UtcNow, settings.TimeZone)) throw new InvalidOperationException("Abholzeit liegt in der Vergangenheit. Kunden nach dem gewünschten Termin fragen.");
        // Saved before dispatch mode is checked, so manual review also has a stored order.
        draft = order; repo.SaveOrder(order);
        // Without automatic dispatch the order waits for staff and the model is told not to
        // confirm a booking.
        if (!dispatch.Enabled || !dispatch.Automatic) return new { accepted = false, waiting_for_dispatcher = true, message = "Fahrtanfrage gespeichert und wird durch die Zentrale geprüft. Sage ausdrücklich: Anfrage aufgenommen, noch keine verbindliche Buchungsbestätigung." };

        // Mutes both directions, stops AI playback, drops queued caller audio and waits up to 3
        // seconds for the AI response to end, so the readback is not talked over.
        muted = true;
        audio.InterruptPlayback();
        while (input.Reader.TryRead(out _)) { }
        for (var waited = 0; waited < 100 && responding; waited++) await Task.Delay(30, ct);
        await call.PlayAsync(new Announcement { Id = "temporary-readback", Text = "Bitte prüfen Sie Ihre Fahrt: " + order.Summary + ". Nach dieser Ansage drücken Sie die Eins, um diese Fahrt verbindlich zu bestellen. Jede andere Taste bricht die Bestellung ab." }, ct);
        // Earlier key presses are cleared so only a key pressed after the readback counts.
        call.ClearDigits();
        var key = await call.WaitDigitAsync(TimeSpan.FromSeconds(25), ct);
        // Any value other than 49 leaves the order unconfirmed and still replaceable by a later
        // prepare_booking.
        if (key != 49)
            return new { accepted = false, waiting_for_dispatcher = true, message = "Keine Tastenbestätigung erhalten. Nicht verbindlich bestellt. Bei Bedarf zur Zentrale verbinden." };
        // Marking the order ready and saving it before submission makes the guard above refuse a
        // repeated booking even if submission fails.
        order.CallerConfirmed = true; order.State = OrderState.Bereit; repo.SaveOrder(order);
        // The dispatch result replaces the draft; its state decides accepted and later guard
        // checks.
        draft = await dispatch.SubmitAsync(order, ct);
        return new { accepted = draft.State == OrderState.Angenommen, state = draft.State.ToString(), remote_id = draft.RemoteId, message = draft.Result };

        // Street, number and city are required and throw if absent; zip is optional and becomes
        // empty.
        Address Address(string name) { var e = a.GetProperty(name); return new() { Street = e.GetProperty("street").GetString() ?? "", Number = e.GetProperty("house_number").GetString() ?? "", City = e.GetProperty("city").GetString() ?? "", Zip = e.TryGetProperty("zip", out var z) ? z.GetString() ?? "" : "" }; }
    }
    /// <summary>
    /// Transfers only to the configured fallback node whose action is forwarding. Remaining AI
    /// audio plays out first, then input is muted and cleared.
    /// </summary>
    private async Task<object> TransferAsync(CancellationToken ct)
    {
        if (!settings.UseFallbackNode) return new { ok = false, message = "Automatische Weiterleitung/Zentrale ist deaktiviert." };
        var fallback = settings.Nodes.Find(n => n.Id == settings.FallbackNode && n.Action == NodeAction.Weiterleiten);
        if (fallback is null) return new { ok = false, message = "Kein Weiterleitungsziel eingerichtet." };
        await audio.DrainAsync(ct); muted = true;
        while (input.Reader.TryRead(out _)) { }
        var done = await call.TransferAsync(fallback.Phone, ct);
        // A successful transfer ends this agent's part of the call; on failure the model is told
        // transferred=false and the conversation continues.
        if (done) { session.MarkAction("Zur Zentrale weitergeleitet"); call.Hangup(); linked?.Cancel(); }
        return new { transferred = done };
    }
    /// <summary>
    /// Requires a name of at least two characters and a number of 5–30 digits, spaces, parentheses,
    /// slashes or hyphens with an optional leading plus.
    /// </summary>
    private object Callback(JsonElement a)
    {
        var name = a.GetProperty("name").GetString() ?? ""; var phone = a.GetProperty("phone").GetString() ?? ""; var reason = a.GetProperty("reason").GetString() ?? "";
        if (name.Length < 2 || !System.Text.RegularExpressions.Regex.IsMatch(phone, "^\\+?[0-9 ()/\\-]{5,30}$")) throw new InvalidOperationException("Name und Rückrufnummer fehlen.");
        session.Capture(new[] { new KeyValuePair<string,string>("name", name), new("phone", phone), new("reason", reason) });
        // Adds at most one open callback per call; a second request while one is open is not
        // stored again. Name and reason are cut to 150 and 1000 characters.
        repo.UpdateData(d => { if (!d.Callbacks.Any(x => x.CallId == call.Id && !x.Completed)) d.Callbacks.Add(new() { CallId = call.Id, Name = name[..Math.Min(150,name.Length)], Phone = phone, Reason = reason[..Math.Min(1000,reason.Length)] }); });
        session.MarkAction("Rückrufwunsch gespeichert");
        return new { ok = true, message = "Rückrufwunsch aufgenommen. Keine Rückrufzeit zusagen." };
    }
    /// <summary>
    /// Suggestions are stored as not approved; the reply tells the model so.
    /// </summary>
    private object Suggest(JsonElement a) { if (!settings.Ai.EnableLearningSuggestions) return new { ok = false }; repo.AddSuggestion(a.GetProperty("keywords").GetString() ?? "", a.GetProperty("answer").GetString() ?? ""); return new { ok = true, approved = false }; }
    /// <summary>
    /// Uses the session's fallback summary when the model sent none. Playback drains before hangup
    /// so the goodbye is heard.
    /// </summary>
    private async Task<object> EndAsync(JsonElement a, CancellationToken ct)
    {
        var summary = a.TryGetProperty("summary", out var s) ? s.GetString() ?? "" : "";
        await session.CompleteAsync(summary.Length > 0 ? summary : session.BuildFallbackSummary(), ct);
        await audio.DrainAsync(ct); call.Hangup(); linked?.Cancel(); return new { ended = true };
    }
    /// <summary>
    /// Clone gives an element that does not depend on the parsed document, so it can be kept in the
    /// tools array.
    /// </summary>
    private static JsonElement Schema(string s) => JsonDocument.Parse(s).RootElement.Clone();
    /// <summary>
    /// The schemas constrain what the model sends, but handlers still check values themselves, e.g.
    /// the pickup time format and callback numbers. The passenger range 1–8 is stated only in the
    /// schema.
    /// </summary>
    private object[] Tools() => [
        new { type = "function", name = "capture_fields", description = "Speichert vom Anrufer genannte Werte in die freigegebenen Gesprächsfelder. Nach neuen Angaben zeitnah aufrufen.", parameters = Schema("{\"type\":\"object\",\"properties\":{\"fields\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"key\":{\"type\":\"string\"},\"value\":{\"type\":\"string\"}},\"required\":[\"key\",\"value\"],\"additionalProperties\":false}}},\"required\":[\"fields\"],\"additionalProperties\":false}") },
        new { type = "function", name = "execute_configured_command", description = "Führt ausschließlich einen vom Betreiber freigegebenen Befehl aus. command_id muss exakt aus den Gesprächsanweisungen stammen.", parameters = Schema("{\"type\":\"object\",\"properties\":{\"command_id\":{\"type\":\"string\"},\"note\":{\"type\":\"string\"},\"confirmed\":{\"type\":\"boolean\",\"description\":\"Nur true, wenn der Anrufer die Aktion ausdrücklich bestätigt hat oder der konfigurierte Befehl keine Bestätigung verlangt.\"}},\"required\":[\"command_id\",\"note\",\"confirmed\"],\"additionalProperties\":false}") },
        new { type = "function", name = "create_callback", description = "Allgemeines Anliegen als Rückrufwunsch speichern. Kein verbindlicher Termin.", parameters = Schema("{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"},\"phone\":{\"type\":\"string\"},\"reason\":{\"type\":\"string\"}},\"required\":[\"name\",\"phone\",\"reason\"],\"additionalProperties\":false}") },
        new { type = "function", name = "lookup_knowledge", description = "Freigegebene Informationen des Unternehmens nachschlagen.", parameters = Schema("{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\"}},\"required\":[\"query\"],\"additionalProperties\":false}") },
        new { type = "function", name = "prepare_booking", description = "Vollständige Fahrtanfrage vorbereiten. Gibt nur bei echter MPC-Annahme accepted=true zurück. Automatik liest die Daten selbst vor und holt Tastenbestätigung ein.", parameters = Schema("{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"},\"phone\":{\"type\":\"string\"},\"pickup_time\":{\"type\":\"string\",\"description\":\"Lokale Zeit yyyy-MM-ddTHH:mm\"},\"passengers\":{\"type\":\"integer\",\"minimum\":1,\"maximum\":8},\"note\":{\"type\":\"string\"},\"pickup\":{\"type\":\"object\",\"properties\":{\"street\":{\"type\":\"string\"},\"house_number\":{\"type\":\"string\"},\"city\":{\"type\":\"string\"},\"zip\":{\"type\":\"string\"}},\"required\":[\"street\",\"house_number\",\"city\"]},\"destination\":{\"type\":\"object\",\"properties\":{\"street\":{\"type\":\"string\"},\"house_number\":{\"type\":\"string\"},\"city\":{\"type\":\"string\"},\"zip\":{\"type\":\"string\"}},\"required\":[\"street\",\"house_number\",\"city\"]}},\"required\":[\"name\",\"phone\",\"pickup_time\",\"passengers\",\"pickup\",\"destination\"],\"additionalProperties\":false}") },
        new { type = "function", name = "transfer_to_human", description = "An das fest eingerichtete Ziel der Zentrale weiterleiten.", parameters = Schema("{\"type\":\"object\",\"properties\":{},\"additionalProperties\":false}") },
        new { type = "function", name = "suggest_knowledge", description = "Allgemeine Verbesserung vorschlagen, ohne persönliche Kundendaten. Keine automatische Freigabe.", parameters = Schema("{\"type\":\"object\",\"properties\":{\"keywords\":{\"type\":\"string\"},\"answer\":{\"type\":\"string\"}},\"required\":[\"keywords\",\"answer\"],\"additionalProperties\":false}") },
        new { type = "function", name = "end_call", description = "Gespräch nach erledigtem Anliegen und Verabschiedung beenden. Kurze sachliche Zusammenfassung mitsenden.", parameters = Schema("{\"type\":\"object\",\"properties\":{\"summary\":{\"type\":\"string\"}},\"required\":[\"summary\"],\"additionalProperties\":false}") }
    ];
    /// <summary>
    /// Cancelling first stops the loops before the socket and token source are released.
    /// </summary>
    public void Dispose() { linked?.Cancel(); socket.Dispose(); linked?.Dispose(); }
}
