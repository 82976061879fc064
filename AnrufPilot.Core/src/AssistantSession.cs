/*
 * Keeps the state of one caller conversation with the assistant and turns it into prompt text,
 * stored records, callbacks, forwards and e-mails. The constructor fixes the active questions and
 * starts a ConversationRecord. Agents then call BuildPrompt on every turn and Capture or
 * ExecuteAsync as the model asks, and they end with CompleteAsync or EnsureStoredAsync. The
 * record's Fields and Actions are touched under a lock on the record itself, and Store saves a
 * cloned snapshot through the Repository. Finishing stores the record and may send the summary
 * mail.
 */
using System.Text;

namespace AnrufPilot.Core;

/// <summary>
/// Base instructions for every assistant conversation, followed by the per-call part from
/// AssistantSession.BuildPrompt.
/// </summary>
public static class AssistantPrompt
{
    /// <summary>
    /// A blank company falls back to a generic phrase, and the text ends with a space so the
    /// per-call prompt can be appended directly.
    /// </summary>
    public static string Build(Settings s) =>
        $"Du bist der Telefonassistent von {(string.IsNullOrWhiteSpace(s.Company) ? "diesem Unternehmen" : s.Company)}. Betriebsart: {s.BusinessMode}. " +
        $"Sprache des Gesprächs: {s.Ai.Language}. {s.Ai.Instructions} {s.Ai.VoiceStyle} ";
}

/// <summary>
/// State of one assistant conversation: captured fields of the active questions, actions taken and
/// the stored conversation record, shared by the cloud and the local agent.
/// </summary>
public sealed class AssistantSession
{
    private readonly Settings settings; private readonly Repository repo; private readonly ICall call;
    /// <summary>
    /// Doubles as the lock object for its Fields and Actions and for the snapshot Store takes.
    /// </summary>
    private readonly ConversationRecord record;
    /// <summary>
    /// Filtered and sorted once per call, so later changes to the question list in the settings do
    /// not affect this call.
    /// </summary>
    private readonly List<AssistantQuestion> questions;
    private bool completed;

    public AssistantSession(Settings settings, Repository repo, ICall call, string connectionName, string called)
    {
        this.settings = settings; this.repo = repo; this.call = call;
        // Only enabled questions for every mode or for the current business mode are asked.
        questions = settings.Assistant.Questions.Where(q => q.Enabled && (q.Mode.Equals("Alle", StringComparison.OrdinalIgnoreCase) || q.Mode.Equals(settings.BusinessMode, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(q => q.Order).ToList();
        // CallerName is empty when no contact matches, and Greeting, BuildPrompt and MailAsync
        // test for that empty string.
        record = new ConversationRecord { Id = call.Id, CallerNumber = call.Caller, Called = called, ConnectionName = connectionName, CallerName = repo.FindContact(call.Caller)?.Name ?? "" };
    }

    /// <summary>
    /// Same text as the greeting the main window prepares before telephony starts, so the prepared
    /// audio is reused; a known caller is greeted by name when that option is on.
    /// </summary>
    public string Greeting() => "Hier spricht der KI-Telefonassistent von " + settings.Company + "." +
        (settings.Assistant.GreetKnownCallerByName && record.CallerName.Length > 0 ? $" Guten Tag, {record.CallerName}." : "") + " Wie kann ich Ihnen helfen?";

    /// <summary>
    /// For a required question with Key "name", Label "Name", Question "Wie heißen Sie?" and an
    /// empty Hint, the entry reads "name (Name, Pflicht): Wie heißen Sie?  | ". Its keys are the
    /// ones Capture later accepts.
    /// </summary>
    public string BuildPrompt()
    {
        var b = new StringBuilder();
        b.Append($"Anrufernummer: {(call.Caller.Length > 0 ? call.Caller : "unterdrückt")}. ");
        if (record.CallerName.Length > 0) b.Append($"Bekannter Anrufer: {record.CallerName}. ");
        b.Append("Frage nacheinander und speichere Angaben mit capture_fields unter diesen Feldschlüsseln: ");
        foreach (var q in questions) b.Append($"{q.Key} ({q.Label}{(q.Required ? ", Pflicht" : "")}): {q.Question} {q.Hint} | ");
        var commands = settings.Assistant.Commands.Where(c => c.Enabled).ToList();
        if (commands.Count > 0)
        {
            b.Append("Freigegebene Befehle für execute_configured_command (command_id: Name, wann): ");
            foreach (var c in commands) b.Append($"{c.Id}: {c.Name}, {c.Trigger}{(c.RequiresConfirmation ? ", vorher bestätigen lassen" : "")} | ");
        }
        if (settings.Assistant.AskBeforeSensitiveAction) b.Append("Vor Weiterleitung, E-Mail oder Buchung die Angaben kurz bestätigen lassen. ");
        return b.ToString();
    }

    /// <summary>
    /// Stores values for keys of the active questions (case-insensitive, trimmed, at most 500
    /// characters) and returns the keys taken; a captured name is learned for the caller's number.
    /// </summary>
    public List<string> Capture(IEnumerable<KeyValuePair<string, string>> values)
    {
        var taken = new List<string>();
        // A null value counts as empty, and trimming comes before the empty check, so
        // whitespace-only answers are skipped and not reported as taken.
        foreach (var (key, value) in values.Select(x => (x.Key, (x.Value ?? "").Trim())))
        {
            // Keys match case-insensitively but are stored under the question's own spelling, so
            // "NAME" from the model lands in Fields["name"].
            var question = questions.Find(q => q.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (question is null || value.Length == 0) continue;
            // A 620-character answer keeps its first 500 characters, and capturing the same key
            // again overwrites the earlier value.
            lock (record) record.Fields[question.Key] = value[..Math.Min(500, value.Length)];
            taken.Add(question.Key);
            if (question.Key.Equals("name", StringComparison.OrdinalIgnoreCase)) LearnName(value);
        }
        return taken;
    }

    /// <summary>
    /// The name always becomes the record's caller name and the call's display name, cut to 150
    /// characters. It is written to the contacts only when LearnCallerNames is on.
    /// </summary>
    private void LearnName(string name)
    {
        record.CallerName = name[..Math.Min(150, name.Length)];
        repo.UpdateCallDisplayName(call.Id, record.CallerName);
        if (settings.Assistant.LearnCallerNames) repo.UpsertContact(call.Caller, record.CallerName);
    }

    /// <summary>
    /// Returns the first required question in Order without a captured value, or null once all
    /// required fields are filled.
    /// </summary>
    public AssistantQuestion? NextRequired() { lock (record) return questions.FirstOrDefault(q => q.Required && !record.Fields.ContainsKey(q.Key)); }

    public void MarkAction(string action) { lock (record) record.Actions.Add(action); }

    /// <summary>
    /// Unknown or disabled ids and a missing confirmation return a failed result without side
    /// effects. Every branch that succeeds records the command name as an action.
    /// </summary>
    public async Task<AssistantCommandResult> ExecuteAsync(string commandId, string note, bool confirmed, CancellationToken ct)
    {
        var command = settings.Assistant.Commands.FirstOrDefault(c => c.Enabled && c.Id.Equals(commandId, StringComparison.OrdinalIgnoreCase));
        if (command is null) return new(false, "Dieser Befehl ist nicht freigegeben.");
        if (command.RequiresConfirmation && !confirmed) return new(false, "Bitte den Anrufer zuerst ausdrücklich bestätigen lassen.");
        switch (command.Action)
        {
            case "Weiterleiten":
                // An empty target uses the fallback forwarding step.
                var target = command.Target.Length > 0 ? command.Target : settings.Nodes.Find(n => n.Id == settings.FallbackNode && n.Action == NodeAction.Weiterleiten)?.Phone ?? "";
                if (!Rules.ValidPhone(target)) return new(false, "Kein Weiterleitungsziel eingerichtet.");
                if (!await call.TransferAsync(target, ct)) return new(false, "Weiterleitung ist fehlgeschlagen.");
                MarkAction(command.Name); return new(true, "Weitergeleitet.", true);
            case "E-Mail senden":
                // MailAsync does not throw when a send fails, so success is read from MailState
                // afterwards, and its text becomes the message.
                await MailAsync(note, ct);
                MarkAction(command.Name);
                return new(record.MailState == "Gesendet", record.MailState);
            case "Rückruf speichern":
                string Field(string key) { lock (record) return record.Fields.TryGetValue(key, out var v) ? v : ""; }
                var phone = Field("phone").Length > 0 ? Field("phone") : call.Caller;
                var reason = (Field("reason") + " " + note).Trim();
                // The check inside UpdateData keeps at most one open callback per call, so
                // repeated commands add nothing once one exists.
                repo.UpdateData(d => { if (!d.Callbacks.Any(x => x.CallId == call.Id && !x.Completed)) d.Callbacks.Add(new() { CallId = call.Id, Name = record.CallerName, Phone = phone, Reason = reason[..Math.Min(1000, reason.Length)] }); });
                MarkAction(command.Name); return new(true, "Rückrufwunsch gespeichert. Keine Rückrufzeit zusagen.");
            default:
                // This branch stores the record at once instead of waiting for the end of the
                // call.
                if (note.Length > 0) MarkAction(command.Name + ": " + note[..Math.Min(300, note.Length)]); else MarkAction(command.Name);
                Store(); return new(true, "Gespeichert.");
        }
    }

    /// <summary>
    /// Fields come first, then actions, joined with "; ". Fields {name: "Meier"} and the action
    /// "Rückrufwunsch gespeichert" give "name: Meier; Rückrufwunsch gespeichert".
    /// </summary>
    public string BuildFallbackSummary()
    {
        lock (record)
            return record.Fields.Count == 0 && record.Actions.Count == 0 ? "Keine Angaben erfasst."
                : string.Join("; ", record.Fields.Select(f => f.Key + ": " + f.Value).Concat(record.Actions));
    }

    public async Task CompleteAsync(string summary, CancellationToken ct)
    {
        record.Summary = summary; record.State = "Abgeschlossen"; completed = true;
        await FinishAsync(ct);
    }

    /// <summary>
    /// Runs when the conversation ends in any way; a call that ended without a summary gets the
    /// fallback summary.
    /// </summary>
    public async Task EnsureStoredAsync(CancellationToken ct)
    {
        if (completed) return;
        record.Summary = BuildFallbackSummary(); record.State = "Ohne Abschluss beendet"; completed = true;
        await FinishAsync(ct);
    }

    /// <summary>
    /// The record is stored before the optional mail, so it is saved even if sending is slow or
    /// cancelled. A second store then keeps the resulting MailState. An empty MailState means no
    /// mail was tried yet, so a mail already sent by a command is not repeated.
    /// </summary>
    private async Task FinishAsync(CancellationToken ct)
    {
        record.Ended = DateTimeOffset.UtcNow;
        Store();
        if (settings.Assistant.AutoEmailSummary && record.MailState.Length == 0) { await MailAsync("", ct); Store(); }
    }

    /// <summary>
    /// The repository gets a clone taken under the lock, so later changes to this record do not
    /// alter what was saved.
    /// </summary>
    private void Store() { lock (record) repo.SaveConversation(Json.Clone(record)); }

    private async Task MailAsync(string note, CancellationToken ct)
    {
        if (settings.Mail.Host.Length == 0) { record.MailState = "E-Mail nicht eingerichtet"; return; }
        var name = record.CallerName.Length > 0 ? record.CallerName : "Unbekannt";
        var subject = CallDiagnostics.Clip(settings.Assistant.EmailSubject.Replace("{name}", name), 180);
        string body;
        lock (record)
            body = $"Anruf von {name} ({(record.CallerNumber.Length > 0 ? record.CallerNumber : "unterdrückt")}) über {record.ConnectionName} am {record.Started.ToLocalTime():dd.MM.yyyy HH:mm}\r\n\r\n" +
                $"Zusammenfassung: {(record.Summary.Length > 0 ? record.Summary : BuildFallbackSummary())}\r\n" + (note.Length > 0 ? $"Notiz: {note}\r\n" : "") +
                string.Concat(record.Fields.Select(f => $"\r\n{f.Key}: {f.Value}")) + (record.Actions.Count > 0 ? "\r\n\r\nAktionen: " + string.Join(", ", record.Actions) : "");
        // Cancellation propagates. Any other failure is kept as "Fehler: " plus at most 120
        // characters of the message.
        try { await new MailService(repo).SendAsync(settings.Mail, subject, body, null, ct); record.MailState = "Gesendet"; }
        catch (Exception ex) when (ex is not OperationCanceledException) { record.MailState = "Fehler: " + CallDiagnostics.Clip(ex.Message, 120); }
    }

    /// <summary>
    /// Comparison form of a phone number: digits only, +49 or 0049 as a leading 0.
    /// </summary>
    public static string NormalizePhone(string phone) => CtiDialPlan.LookupKey(phone);
}
