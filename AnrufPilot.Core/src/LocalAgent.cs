/*
 * Runs a whole assistant call on a local speech and language service. LocalApi posts JSON to the
 * service with a limit on each request, and LocalAgent uses it for recognition, the chat reply and
 * speech. Caller audio arrives through an event into a bounded channel, which ListenAsync collects
 * only while listening. Each model reply passes through ActAsync, which hands captures, commands,
 * callbacks and bookings to the shared AssistantSession and the Repository. Every path that ends
 * the call completes or otherwise stores the session record before hanging up.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;

namespace AnrufPilot.Core;

/// <summary>
/// Client of the local speech and language service at LocalSettings.Endpoint. Every endpoint takes
/// a JSON POST and answers JSON; audio travels as base64 G.711 µ-law, 8 kHz mono:
/// chat: {model, system, messages:[{role, content}]} → {action, say, …}
/// tts:  {text, model, speaker, language} → {pcmu}
/// asr:  {pcmu, model, language} → {text}
/// </summary>
public sealed class LocalApi : IDisposable
{
    public const string Chat = "chat", Speech = "tts", Transcription = "asr";
    private readonly HttpClient http;

    public LocalApi(LocalSettings settings)
    {
        // Exactly one trailing slash is kept so that relative paths resolve below the endpoint. An
        // endpoint ending in "/api" becomes ".../api/", and "chat" then posts to ".../api/chat"
        // instead of replacing "api". The client itself never times out, because JsonAsync sets
        // the limit for each request.
        http = new HttpClient { BaseAddress = new Uri(settings.Endpoint.TrimEnd('/') + "/"), Timeout = Timeout.InfiniteTimeSpan };
        if (settings.AccessToken.Length > 0) http.DefaultRequestHeaders.Authorization = new("Bearer", settings.AccessToken);
    }

    public async Task<JsonElement> JsonAsync(string path, object body, TimeSpan timeout, CancellationToken ct)
    {
        // Linked so that either the caller's token or the timeout stops both the send and the
        // reading of the body.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        // Only a cancellation caused by the timeout becomes a TimeoutException. When the caller's
        // token was cancelled, the OperationCanceledException passes through unchanged.
        try
        {
            using var response = await http.PostAsJsonAsync(path, body, limit.Token);
            var text = await response.Content.ReadAsStringAsync(limit.Token);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Lokaler KI-Dienst ({path}): HTTP {(int)response.StatusCode} {CallDiagnostics.Clip(text)}");
            using var doc = JsonDocument.Parse(text);
            // Cloned because the JsonDocument is disposed when this method returns.
            return doc.RootElement.Clone();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException($"Lokaler KI-Dienst ({path}) antwortet nicht innerhalb von {timeout.TotalSeconds:0} Sekunden."); }
    }

    public void Dispose() => http.Dispose();
}

/// <summary>
/// The assistant conversation with the local service, turn by turn: listen until the caller pauses,
/// transcribe, ask the chat model for one JSON answer {action, say, …}, carry out the action and
/// speak the answer. Service errors end RunAsync with an exception, so the flow takes the fallback.
/// </summary>
public sealed class LocalAgent(Settings settings, Repository repo, IDispatch dispatch, ICall call, ICallAudio audio, AssistantSession session) : IDisposable
{
    private readonly LocalApi api = new(settings.Local);
    /// <summary>
    /// Holds at most 500 frames and drops the oldest when full, so TryWrite in OnAudio always
    /// succeeds and a slow reader loses early audio.
    /// </summary>
    private readonly Channel<byte[]> input = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// Chat history sent with every chat request: the caller's words, the spoken answers and
    /// command results as system entries.
    /// </summary>
    private readonly List<object> messages = [];
    /// <summary>
    /// Set by ListenAsync and read in OnAudio, which the audio source raises, hence volatile.
    /// </summary>
    private volatile bool listening;
    /// <summary>
    /// The last order saved in this call. Its Id is reused on a retry, and its state blocks a
    /// second transfer.
    /// </summary>
    private Order? draft;

    public async Task RunAsync(CancellationToken ct)
    {
        audio.InputPcmu += OnAudio;
        await SayAsync(session.Greeting(), ct);
        // Counts consecutive listens without speech. The first gets "Sind Sie noch da?" and the
        // second ends the loop, so about 24 s of quiet audio plus the prompt end the call.
        int quiet = 0;
        // The turn limit ends conversations that never conclude, like the tool limit of the cloud agent.
        for (var turn = 0; turn < 40; turn++)
        {
            var speech = await ListenAsync(ct);
            if (speech.Length == 0)
            {
                if (++quiet >= 2) break;
                await SayAsync("Sind Sie noch da?", ct); continue;
            }
            quiet = 0;
            var heard = (await api.JsonAsync(LocalApi.Transcription, new { pcmu = Convert.ToBase64String(speech), model = settings.Local.RecognitionModel, language = settings.Ai.Language }, TimeSpan.FromSeconds(settings.Local.ResponseTimeoutSeconds), ct))
                .TryGetProperty("text", out var t) ? t.GetString()?.Trim() ?? "" : "";
            // An empty transcription skips the turn without counting as silence.
            if (heard.Length == 0) continue;
            messages.Add(new { role = "user", content = heard });
            // Knowledge is looked up for the latest words only, and the whole system prompt is
            // rebuilt on every turn from the base text, the session part and the answer format.
            var knowledge = Rules.Knowledge(repo.Settings, heard);
            var system = AssistantPrompt.Build(settings) + session.BuildPrompt() + Format + (knowledge.Length > 0 ? " Freigegebenes Wissen zur letzten Frage:\n" + knowledge : "");
            var reply = await api.JsonAsync(LocalApi.Chat, new { model = settings.Local.ChatModel, system, messages }, TimeSpan.FromSeconds(settings.Local.ResponseTimeoutSeconds), ct);
            var say = Text(reply, "say");
            // Only a non-empty say enters the history; the reply's action and fields are not kept
            // there.
            if (say.Length > 0) messages.Add(new { role = "assistant", content = say });
            if (await ActAsync(Text(reply, "action"), reply, say, ct)) return;
        }
        // Reached after 40 turns or two silent listens. The session is completed with the fallback
        // summary before the goodbye is spoken.
        await session.CompleteAsync(session.BuildFallbackSummary(), ct);
        await SayAsync("Vielen Dank für Ihren Anruf. Auf Wiederhören.", ct);
        call.Hangup();
    }

    /// <summary>
    /// Defines the JSON answer the model must give. Its action names are exactly the cases ActAsync
    /// handles, and any other action only speaks say.
    /// </summary>
    private const string Format = " Antworte immer mit genau einem JSON-Objekt mit action und say (der Satz an den Anrufer). action: speak; capture mit fields {Feldschlüssel: Wert}; " +
        "command mit command_id, note, confirmed; callback mit name, phone, reason; booking mit name, phone, pickup_time (yyyy-MM-ddTHH:mm), passengers, note, pickup und destination " +
        "({street, house_number, city, zip}), nur bei Taxi-Fahrten; transfer zur Zentrale; end mit summary nach der Verabschiedung.";

    /// <summary>
    /// Returns "" when the element is not an object or the property is missing or not a string, so
    /// a number given for phone or name yields "".
    /// </summary>
    private static string Text(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Carries out one answer; true when the conversation is over.
    /// </summary>
    private async Task<bool> ActAsync(string action, JsonElement reply, string say, CancellationToken ct)
    {
        // Branches that speak on their own either clear say or return. Every branch that breaks
        // reaches the final SayAsync, which skips an empty text.
        switch (action)
        {
            case "capture":
                // JsonElement.ToString gives the raw text of numbers, so {"passengers": 2} is
                // captured as "2". Keys outside the active questions are dropped by Capture.
                if (reply.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object)
                    session.Capture(fields.EnumerateObject().Select(f => new KeyValuePair<string, string>(f.Name, f.Value.ToString())));
                break;
            case "command":
                await SayAsync(say, ct); say = "";
                // Only a JSON true counts as confirmation; the string "true" does not.
                var result = await session.ExecuteAsync(Text(reply, "command_id"), Text(reply, "note"), reply.TryGetProperty("confirmed", out var c) && c.ValueKind == JsonValueKind.True, ct);
                if (result.End) { call.Hangup(); return true; }
                // The outcome is for the model, which tells the caller in its next answer.
                messages.Add(new { role = "system", content = "Ergebnis des Befehls: " + result.Message }); break;
            case "callback":
                var name = Text(reply, "name"); var phone = Text(reply, "phone"); var reason = Text(reply, "reason");
                // The fields are captured even when incomplete, so they reach the record and the
                // mail even if no callback entry is made.
                session.Capture([new("name", name), new("phone", phone), new("reason", reason)]);
                // The callback entry needs a name of at least two characters and a phone of 5 to
                // 30 digits, spaces, parentheses, slashes or hyphens after an optional plus. "+49
                // 30 123456" passes; "123" does not.
                if (name.Length >= 2 && System.Text.RegularExpressions.Regex.IsMatch(phone, "^\\+?[0-9 ()/\\-]{5,30}$"))
                {
                    repo.UpdateData(d => { if (!d.Callbacks.Any(x => x.CallId == call.Id && !x.Completed)) d.Callbacks.Add(new() { CallId = call.Id, Name = name[..Math.Min(150, name.Length)], Phone = phone, Reason = reason[..Math.Min(1000, reason.Length)] }); });
                    session.MarkAction("Rückrufwunsch gespeichert");
                }
                break;
            case "booking":
                // The model's sentence is spoken first, because BookAsync may speak a readback and
                // wait for a key. The sentence BookAsync returns then replaces say.
                await SayAsync(say, ct); say = await BookAsync(reply, ct); break;
            case "transfer":
                // Only a fallback node whose action is forwarding counts as a target. Without one,
                // the caller is told and the conversation goes on.
                var fallback = settings.UseFallbackNode ? settings.Nodes.Find(n => n.Id == settings.FallbackNode && n.Action == NodeAction.Weiterleiten) : null;
                if (fallback is null) { say = "Eine Weiterleitung ist leider nicht eingerichtet."; break; }
                await SayAsync(say, ct);
                if (await call.TransferAsync(fallback.Phone, ct)) { session.MarkAction("Zur Zentrale weitergeleitet"); call.Hangup(); return true; }
                say = "Die Weiterleitung ist gerade nicht möglich."; break;
            case "end":
                var summary = Text(reply, "summary");
                // The record is completed and stored before the goodbye is spoken, so it is kept
                // even if speaking fails.
                await session.CompleteAsync(summary.Length > 0 ? summary : session.BuildFallbackSummary(), ct);
                await SayAsync(say, ct); call.Hangup(); return true;
        }
        await SayAsync(say, ct);
        return false;
    }

    /// <summary>
    /// Same rules as the cloud agent: taxi mode only, one transfer per call, and automatic dispatch
    /// only after a readback confirmed with key 1. Returns the sentence for the caller.
    /// </summary>
    private async Task<string> BookAsync(JsonElement a, CancellationToken ct)
    {
        if (!settings.BusinessMode.Equals("Taxi", StringComparison.OrdinalIgnoreCase)) return "Ich nehme Ihr Anliegen gern als Rückrufwunsch auf.";
        // These states mean the order was already handed to dispatch. A draft in any other state
        // may be booked again and keeps its Id.
        if (draft?.State is OrderState.Bereit or OrderState.Senden or OrderState.Angenommen or OrderState.Unklar) return "Für dieses Gespräch wurde die Fahrt bereits übertragen.";
        Address Place(string key) => a.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Object ? new() { Street = Text(p, "street"), Number = Text(p, "house_number"), City = Text(p, "city"), Zip = Text(p, "zip") } : new();
        // A missing or non-integer passengers value defaults to 1.
        var order = new Order { Id = draft?.Id ?? "FL-" + Guid.NewGuid().ToString("N"), CallId = call.Id, Name = Text(a, "name"), Phone = Text(a, "phone"), Pickup = Place("pickup"), Destination = Place("destination"), Note = Text(a, "note"),
            Passengers = a.TryGetProperty("passengers", out var n) && n.TryGetInt32(out var count) ? count : 1 };
        // The time must match yyyy-MM-ddTHH:mm exactly. Anything else asks again before the order
        // is validated or saved.
        if (!DateTime.TryParseExact(Text(a, "pickup_time"), "yyyy-MM-ddTHH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var pickup))
            return "Wann genau möchten Sie abgeholt werden?";
        order.PickupLocal = pickup;
        // Every booking detail is also captured, so the record and the summary mail show it
        // whether or not the booking succeeds.
        session.Capture([new("name", order.Name), new("phone", order.Phone), new("pickup_time", pickup.ToString("dd.MM.yyyy HH:mm")), new("pickup", order.Pickup.ToString()), new("destination", order.Destination.ToString()), new("passengers", order.Passengers.ToString()), new("note", order.Note)]);
        var errors = order.Validate().ToList();
        if (errors.Count > 0) return string.Join(" ", errors.Distinct());
        // The pickup time is local to the configured time zone, so it is compared with the current
        // time converted into that zone.
        if (pickup < Rules.Local(DateTimeOffset.UtcNow, settings.TimeZone)) return "Diese Abholzeit liegt in der Vergangenheit. Wann möchten Sie abgeholt werden?";
        // Saved before any dispatch step, so the request exists even when automatic dispatch is
        // off or the caller declines.
        draft = order; repo.SaveOrder(order); session.MarkAction("Fahrtanfrage gespeichert");
        if (!dispatch.Enabled || !dispatch.Automatic) return "Ihre Fahrtanfrage ist aufgenommen und wird von der Zentrale geprüft. Das ist noch keine verbindliche Buchung.";
        await SayAsync("Bitte prüfen Sie Ihre Fahrt: " + order.Summary + ". Nach dieser Ansage drücken Sie die Eins, um diese Fahrt verbindlich zu bestellen. Jede andere Taste bricht die Bestellung ab.", ct);
        // Digits pressed earlier are cleared, so only a key pressed after the readback can
        // confirm.
        call.ClearDigits();
        if (await call.WaitDigitAsync(TimeSpan.FromSeconds(25), ct) != '1') return "Die Fahrt wurde nicht verbindlich bestellt.";
        order.CallerConfirmed = true; order.State = OrderState.Bereit; repo.SaveOrder(order);
        // On success draft becomes the order returned by dispatch. Its state chooses the sentence
        // and blocks further bookings.
        try { draft = await dispatch.SubmitAsync(order, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return "Die Übertragung an die Zentrale ist nicht bestätigt. Die Zentrale prüft Ihre Fahrt."; }
        return draft.State == OrderState.Angenommen ? "Ihre Fahrt ist bei der Zentrale angenommen." : "Die Zentrale hat die Fahrt noch nicht bestätigt und prüft sie.";
    }

    /// <summary>
    /// A copy is queued, so the queued frame owns its bytes. Frames that arrive while not listening
    /// are dropped.
    /// </summary>
    private void OnAudio(byte[] pcmu) { if (listening) input.Writer.TryWrite(pcmu.ToArray()); }

    /// <summary>
    /// Collects one utterance: it starts with the first frame louder than NoiseThreshold and ends
    /// after SilenceMs of quieter audio, after 20 s of speech, or empty after 12 s without speech.
    /// Time is counted in received audio (8 bytes per millisecond).
    /// </summary>
    private async Task<byte[]> ListenAsync(CancellationToken ct)
    {
        // Frames left from before this turn are discarded, so the utterance starts with fresh
        // audio.
        while (input.Reader.TryRead(out _)) { }
        listening = true;
        try
        {
            var speech = new List<byte>(); int quietMs = 0, waitedMs = 0;
            while (true)
            {
                var frame = await input.Reader.ReadAsync(ct);
                // A frame is loud when the mean absolute value of its decoded µ-law samples
                // reaches NoiseThreshold.
                var loud = frame.Length > 0 && frame.Average(b => Math.Abs((int)G711.FromMu(b))) >= settings.Local.NoiseThreshold;
                // At 8 bytes per millisecond a 160-byte frame counts as 20 ms, so 12000 ms of
                // waiting equal 600 such frames.
                if (speech.Count == 0 && !loud) { waitedMs += frame.Length / 8; if (waitedMs >= 12000) return []; continue; }
                speech.AddRange(frame);
                // Quiet frames after speech has started are kept in the utterance. Only the quiet
                // run since the last loud frame counts toward SilenceMs.
                quietMs = loud ? 0 : quietMs + frame.Length / 8;
                // 8000 * 20 bytes are 20 s of 8 kHz one-byte samples.
                if (quietMs >= settings.Local.SilenceMs || speech.Count >= 8000 * 20) return [.. speech];
            }
        }
        finally { listening = false; }
    }

    private async Task SayAsync(string text, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var voice = await api.JsonAsync(LocalApi.Speech, new { text, model = settings.Local.TtsModel, speaker = settings.Local.Speaker, language = settings.Ai.Language }, TimeSpan.FromSeconds(settings.Local.ResponseTimeoutSeconds), ct);
        // A reply without pcmu decodes to an empty array, and each clip gets a unique id.
        audio.QueuePcmu(Convert.FromBase64String(Text(voice, "pcmu")), "local-" + Guid.NewGuid().ToString("N"));
        // Returns only after DrainAsync completes, so the next listen starts after the queued
        // speech.
        await audio.DrainAsync(ct);
    }

    public void Dispose() { audio.InputPcmu -= OnAudio; api.Dispose(); }
}
