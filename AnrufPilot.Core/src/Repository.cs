/*
 * Keeps the program's settings and runtime data in two encrypted JSON files, plus one encrypted
 * file per recording, all under one directory. Every file passes through the protect/unprotect
 * delegates supplied by the caller. The constructor loads both files, upgrades older settings step
 * by step by schema number, and repairs records left mid-send by an earlier run. After that, every
 * change clones the in-memory object under one lock, edits the clone, saves it, and only then
 * swaps it in. Readers get deep clones, so the shared state can only change through these methods.
 */
using System.Text.Json;

namespace AnrufPilot.Core;
public sealed class Repository
{
    private readonly string directory; private readonly Func<byte[], byte[]> protect, unprotect;
    /// <summary>
    /// gate guards both settings and data. Changed is raised after each successful write, outside
    /// the lock, so handlers can call back into the repository without blocking on it.
    /// </summary>
    private Settings settings; private AppData data; public event Action? Changed; private readonly object gate=new();
    public Repository(string path, Func<byte[],byte[]> encrypt, Func<byte[],byte[]> decrypt)
    {
        directory=path; protect=encrypt; unprotect=decrypt; Directory.CreateDirectory(path);
        // A missing file yields a fresh default object. A file that exists but cannot be decrypted
        // or parsed throws from Load and stops construction.
        settings=Load<Settings>("settings.dat") ?? new(); data=Load<AppData>("data.dat") ?? new();
        // The schema blocks run in order and are cumulative. A file at schema 1 passes through
        // every block, while one already at 4 starts at the block for 6.
        bool migrated=false;
        if(settings.Schema < 2)
        {
            settings.Schema=2;
            settings.BusinessMode="Taxi";
            settings.Ai.ConversationEngine="OpenAI";
            settings.Ai.AnnouncementEngine=settings.Ai.CloudAnnouncements ? "OpenAI" : "Windows";
            migrated=true;
        }
        if(settings.Schema < 3)
        {
            settings.Schema=3;
            settings.PrimaryConnectionName=string.IsNullOrWhiteSpace(settings.PrimaryConnectionName) ? "Anlage 1" : settings.PrimaryConnectionName;
            if(string.IsNullOrWhiteSpace(settings.FritzMonitor.Host) && settings.Sip.Profile.Contains("FRITZ", StringComparison.OrdinalIgnoreCase))
            {
                settings.FritzMonitor.Host=settings.Sip.Server;
            }
            migrated=true;
        }
        if(settings.Schema < 4)
        {
            settings.Schema=4;
            settings.Assistant ??= new AssistantAutomationSettings();
            if(settings.Assistant.Questions.Count==0) settings.Assistant.Questions=AssistantDefaults.Questions();
            if(settings.Assistant.Commands.Count==0) settings.Assistant.Commands=AssistantDefaults.Commands();
            if(string.Equals(settings.Ai.Model, "gpt-realtime-2.1-mini", StringComparison.OrdinalIgnoreCase)) settings.Ai.Model="gpt-realtime-2.1";
            migrated=true;
        }
        if(settings.Schema < 6)
        {
            settings.Schema=6;
            foreach(CtiLineRule line in settings.CtiServer.Lines)
            {
                line.TimeRules ??= new System.Collections.Generic.List<CtiTimeActionRule>();
                line.AutoAssistant=false;
                if(string.IsNullOrWhiteSpace(line.DefaultIncomingMode)) line.DefaultIncomingMode="Signalisieren";
            }
            migrated=true;
        }
        if(settings.Schema < 7)
        {
            settings.Schema=7;
            settings.Legal ??= new LegalSettings();
            migrated=true;
        }
        // Either the old or the new key is accepted so the item is renamed in place rather than
        // duplicated. If it is absent, it goes right after "Einrichtung", or else at index 3,
        // capped to the list length.
        NavigationItem? ctiItem=settings.Navigation.FirstOrDefault(n => n.Key=="CTI Server" || n.Key=="CTI-Zentrale");
        if(ctiItem==null)
        {
            int setupIndex=settings.Navigation.FindIndex(n => n.Key=="Einrichtung");
            int at=setupIndex>=0 ? setupIndex+1 : Math.Min(3, settings.Navigation.Count);
            settings.Navigation.Insert(at, new NavigationItem("CTI Server"){Label="CTI-Zentrale", Visible=true});
            migrated=true;
        }
        else
        {
            if(ctiItem.Key!="CTI Server"){ ctiItem.Key="CTI Server"; migrated=true; }
            if(ctiItem.Label!="CTI-Zentrale"){ ctiItem.Label="CTI-Zentrale"; migrated=true; }
            if(!ctiItem.Visible){ ctiItem.Visible=true; migrated=true; }
        }
        // Math.Min keeps the insert index within range for short lists. With two items, index 2
        // appends.
        foreach(string key in new[]{"Fragen & Befehle","Kontakte & Gespräche"})
            if(!settings.Navigation.Any(n=>n.Key==key)){ settings.Navigation.Insert(Math.Min(3,settings.Navigation.Count),new NavigationItem(key)); migrated=true; }
        if(!settings.Navigation.Any(n=>n.Key=="Live-Monitor")){ settings.Navigation.Insert(Math.Min(1,settings.Navigation.Count),new NavigationItem("Live-Monitor")); migrated=true; }
        // Inserting at Count-1 places the item just before the current last entry, and Math.Max(0,
        // …) handles an empty list.
        foreach(string key in new[]{"Stimmen & Lokal","Lizenz & Module","Rechtliches","Rückrufe","Anschluss-Assistent","E-Mail & Aufnahmen"})
            if(!settings.Navigation.Any(n=>n.Key==key)){ settings.Navigation.Insert(Math.Max(0,settings.Navigation.Count-1),new NavigationItem(key)); migrated=true; }
        if(migrated) Save("settings.dat",settings);
        // An order still in Senden means a previous run ended during transmission. It is marked
        // Unklar, not resent, and Purge keeps Unklar orders.
        foreach(Order o in data.Orders.Where(o=>o.State==OrderState.Senden)) { o.State=OrderState.Unklar; o.Result="Programm während Übertragung beendet. Im Dispatch prüfen; nicht erneut senden."; }
        foreach(MailRecord m in data.MailLog.Where(m=>m.State=="Wird gesendet")) { m.State="Unklar"; m.Detail="Programm während Versand beendet. Postfach vor erneutem Senden prüfen."; }
        // data.dat is rewritten on every start, even when no record changed.
        Save("data.dat",data);
    }
    private T? Load<T>(string name)
    {
        // Returns default (null) for a missing file so the constructor can substitute a new
        // object.
        string f=Path.Combine(directory,name); if(!File.Exists(f)) return default;
        try { return JsonSerializer.Deserialize<T>(unprotect(File.ReadAllBytes(f)),Json.Options); }
        catch(Exception ex) { throw new InvalidOperationException("Gespeicherte Daten können nicht geöffnet werden. Bitte mit demselben Windows-Benutzer öffnen. Daten bleiben unverändert.",ex); }
    }
    /// <summary>
    /// Writes to a .tmp file, flushes it to disk, then replaces the target with File.Move. An
    /// interrupted write leaves the previous file intact rather than a partial one.
    /// </summary>
    private void Save<T>(string name,T value)
    {
        string f=Path.Combine(directory,name), tmp=f+".tmp";
        byte[] bytes=protect(JsonSerializer.SerializeToUtf8Bytes(value,Json.Options));
        using(var x=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)) { x.Write(bytes); x.Flush(true); }
        File.Move(tmp,f,true);
    }
    /// <summary>
    /// The copy carries the ids of all knowledge entries known at read time. SetSettings uses these
    /// ids to tell entries the caller deleted from entries added after the read.
    /// </summary>
    public Settings Settings { get { lock(gate) { Settings copy=Json.Clone(settings); copy.KnownKnowledgeIds=settings.Knowledge.Select(k=>k.Id).ToHashSet(); return copy; } } }
    public AppData Data { get { lock(gate) return Json.Clone(data); } }
    /// <summary>
    /// Merges knowledge entries added since the caller's read (for example by AddSuggestion) into
    /// the saved settings. For example, stored entries are K1, K2 and K3, the caller's read knew
    /// {K1, K2}, and it submits only K1. K2 was known and left out, so it stays deleted. K3 was
    /// unknown and is appended. The caller's object is then updated with the same additions and a
    /// fresh id set.
    /// </summary>
    public void SetSettings(Settings s)
    {
        Settings next;
        lock(gate)
        {
            next=Json.Clone(s);
            var added=settings.Knowledge.Where(k=>!s.KnownKnowledgeIds.Contains(k.Id) && !next.Knowledge.Any(x=>x.Id==k.Id)).Select(Json.Clone).ToList();
            next.Knowledge.AddRange(added);
            // The field is replaced only after Save succeeds, so a failed write leaves the
            // in-memory settings unchanged.
            Save("settings.dat",next); settings=next;
            s.Knowledge.AddRange(added.Select(Json.Clone)); s.KnownKnowledgeIds=settings.Knowledge.Select(k=>k.Id).ToHashSet();
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// The callback edits a clone. If it or Save throws, data keeps its old value and Changed is
    /// not raised.
    /// </summary>
    public void UpdateData(Action<AppData> update)
    {
        lock(gate) { AppData next=Json.Clone(data); update(next); Save("data.dat",next); data=next; }
        Changed?.Invoke();
    }
    /// <summary>
    /// Replaces any order with the same Id, giving insert-or-update semantics. The stored copy is a
    /// clone, so later edits to the caller's object are not persisted.
    /// </summary>
    public void SaveOrder(Order o) => UpdateData(d => { d.Orders.RemoveAll(x=>x.Id==o.Id); d.Orders.Add(Json.Clone(o)); });
    /// <summary>
    /// Skips exact duplicates, where keywords match case-insensitively and the answer matches
    /// exactly. Keywords are cut to 250 characters and the answer to 1500. New entries are stored
    /// unapproved.
    /// </summary>
    public void AddSuggestion(string keywords,string answer)
    {
        lock(gate)
        {
            if(settings.Knowledge.Any(k=>k.Keywords.Equals(keywords,StringComparison.OrdinalIgnoreCase) && k.Answer==answer)) return;
            Settings next=Json.Clone(settings);
            next.Knowledge.Add(new KnowledgeEntry { Keywords=keywords[..Math.Min(250,keywords.Length)], Answer=answer[..Math.Min(1500,answer.Length)], Source="KI-Vorschlag", Approved=false });
            Save("settings.dat",next); settings=next;
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Usage is keyed by the local calendar date in the given time zone, formatted yyyy-MM-dd. The
    /// same key format is used by AddUsage and GetDashboardSnapshot.
    /// </summary>
    public decimal SpendToday(string timezone)
    {
        string day=Rules.Local(DateTimeOffset.UtcNow,timezone).ToString("yyyy-MM-dd");
        lock(gate) return data.DailyUsage.GetValueOrDefault(day);
    }
    public void AddUsage(string callId,decimal usd,string timezone)
    {
        var day=Rules.Local(DateTimeOffset.UtcNow,timezone).ToString("yyyy-MM-dd");
        // Adds the amount to the day total and, if the call exists, to that call's estimate. An
        // unknown callId still counts toward the day.
        UpdateData(d=>{ d.DailyUsage[day]=d.DailyUsage.GetValueOrDefault(day)+usd; var c=d.Calls.Find(x=>x.Id==callId); if(c!=null) c.EstimatedUsd+=usd; });
    }
    public CallerContact? FindContact(string phone)
    {
        var n=AssistantSession.NormalizePhone(phone);
        // Numbers under five characters after normalization are treated as unusable and never
        // matched.
        if(n.Length<5) return null;
        lock(gate) return data.Contacts.Select(Json.Clone).FirstOrDefault(x=>NumbersMatch(AssistantSession.NormalizePhone(x.Phone),n));
    }
    /// <summary>
    /// A new contact gets the trimmed raw number and a name of at most 150 characters. An existing
    /// match is updated and its call count incremented.
    /// </summary>
    public void UpsertContact(string phone,string name)
    {
        var n=AssistantSession.NormalizePhone(phone); name=(name??"").Trim();
        if(n.Length<5 || name.Length<2) return;
        UpdateData(d=>{
            var c=d.Contacts.FirstOrDefault(x=>NumbersMatch(AssistantSession.NormalizePhone(x.Phone),n));
            if(c==null) d.Contacts.Add(new CallerContact{Phone=phone.Trim(),Name=name[..Math.Min(150,name.Length)]});
            else { c.Phone=phone.Trim(); c.Name=name[..Math.Min(150,name.Length)]; c.LastSeen=DateTimeOffset.UtcNow; c.Calls++; }
        });
    }
    /// <summary>
    /// Uses CtiDialPlan.LookupKey with exact equality, not the suffix matching of NumbersMatch.
    /// Returns whether a contact was added or its name or stored number changed. New contacts start
    /// with zero calls.
    /// </summary>
    public bool SetContactNameFromCti(string phone,string name)
    {
        string normalized=CtiDialPlan.LookupKey(phone);
        name=(name??"").Trim();
        if(normalized.Length<5 || name.Length<2) return false;
        string storedPhone=CtiDialPlan.Normalize(phone);
        // Falls back to the trimmed input when the dial-plan form is shorter than five characters.
        if(storedPhone.Length<5) storedPhone=phone.Trim();
        bool changed=false;
        UpdateData(d=>{
            var contact=d.Contacts.FirstOrDefault(x=>CtiDialPlan.LookupKey(x.Phone)==normalized);
            if(contact==null) { d.Contacts.Add(new CallerContact { Phone=storedPhone, Name=name[..Math.Min(150,name.Length)], FirstSeen=DateTimeOffset.UtcNow, LastSeen=DateTimeOffset.UtcNow, Calls=0 }); changed=true; }
            else
            {
                string shortened=name[..Math.Min(150,name.Length)];
                changed=!string.Equals(contact.Name,shortened,StringComparison.Ordinal) || !string.Equals(contact.Phone,storedPhone,StringComparison.Ordinal);
                contact.Phone=storedPhone; contact.Name=shortened; contact.LastSeen=DateTimeOffset.UtcNow;
            }
        });
        return changed;
    }
    public void SaveConversation(ConversationRecord conversation)
    {
        UpdateData(d=>{
            d.Conversations.RemoveAll(x=>x.Id==conversation.Id);
            d.Conversations.Add(Json.Clone(conversation));
            // Keeps at most the 1000 conversations with the latest Started values.
            if(d.Conversations.Count>1000) d.Conversations=d.Conversations.OrderByDescending(x=>x.Started).Take(1000).ToList();
        });
    }
    public void UpdateCallDisplayName(string callId,string name)
    {
        UpdateData(d=>{ var c=d.Calls.Find(x=>x.Id==callId); if(c!=null) c.Caller=name; });
    }
    /// <summary>
    /// Numbers match when they are equal, or when the shorter one has at least six characters and
    /// ends the longer one. For example, "1234567" matches "00491234567", but "12345" matches only
    /// itself.
    /// </summary>
    private static bool NumbersMatch(string a,string b){return a==b || (a.Length>=6 && b.EndsWith(a,StringComparison.Ordinal)) || (b.Length>=6 && a.EndsWith(b,StringComparison.Ordinal));}
    /// <summary>
    /// Assigns a new id to the caller's record object. The encrypted audio is written before the
    /// metadata is saved, and the file is deleted again if saving data.dat fails.
    /// </summary>
    public void StoreRecording(RecordingRecord record,byte[] wave)
    {
        lock(gate)
        {
            string dir=Path.Combine(directory,"Aufnahmen"); Directory.CreateDirectory(dir);
            record.Id=Guid.NewGuid().ToString("N"); string f=Path.Combine(dir,record.Id+".dat");
            File.WriteAllBytes(f,protect(wave));
            try
            {
                AppData next=Json.Clone(data); next.Recordings.Add(Json.Clone(record)); Save("data.dat",next); data=next;
            }
            catch { File.Delete(f); throw; }
        }
        Changed?.Invoke();
    }
    private string RecordingPath(string id)
    {
        // Ids must be 32 lowercase hex characters, the form Guid "N" produces, so the combined
        // path is always a plain file name inside Aufnahmen.
        if(!System.Text.RegularExpressions.Regex.IsMatch(id,"^[a-f0-9]{32}$")) throw new InvalidOperationException("Ungültige Aufnahmekennung.");
        return Path.Combine(directory,"Aufnahmen",id+".dat");
    }
    /// <summary>
    /// The id must be listed in data before the file is read.
    /// </summary>
    public byte[] ReadRecording(string id) { lock(gate) { if(!data.Recordings.Any(r=>r.Id==id)) throw new InvalidOperationException("Aufnahme nicht vorhanden."); return unprotect(File.ReadAllBytes(RecordingPath(id))); } }
    public void DeleteRecording(string id)
    {
        lock(gate)
        {
            File.Delete(RecordingPath(id)); AppData next=Json.Clone(data); next.Recordings.RemoveAll(r=>r.Id==id); Save("data.dat",next); data=next;
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Reads settings and data through the cloning properties and deletes each expired recording
    /// separately before pruning records in one update. Recording retention is clamped to 1–30
    /// days, and general retention to 1–365.
    /// </summary>
    public void Purge()
    {
        foreach(var x in Data.Recordings.Where(x=>x.Created<DateTimeOffset.UtcNow.AddDays(-Math.Clamp(Settings.Recording.RetentionDays,1,30)))) DeleteRecording(x.Id);
        var cutoff=DateTimeOffset.UtcNow.AddDays(-Math.Clamp(Settings.RetentionDays,1,365));
        UpdateData(d=>{
            // Unklar mail, incomplete callbacks, and Unklar or Senden orders survive the cutoff so
            // they remain available for manual checking.
            d.MailLog.RemoveAll(m=>m.Created<cutoff && m.State!="Unklar");
            d.Calls.RemoveAll(c=>c.Time<cutoff);
            d.Callbacks.RemoveAll(c=>c.Created<cutoff && c.Completed);
            d.Orders.RemoveAll(o=>o.Created<cutoff && o.State!=OrderState.Unklar && o.State!=OrderState.Senden);
            d.Conversations.RemoveAll(c=>c.Started<cutoff);
        });
    }
    public DashboardSnapshot GetDashboardSnapshot(string timezone)
    {
        // Calls count as today's when their time, converted to the given zone, has today's local
        // date.
        var today=Rules.Local(DateTimeOffset.UtcNow,timezone).Date;
        lock(gate) return new DashboardSnapshot(
            data.Calls.Count(c=>Rules.Local(c.Time,timezone).Date==today),
            data.Orders.Count(o=>o.State==OrderState.Entwurf),
            data.DailyUsage.GetValueOrDefault(today.ToString("yyyy-MM-dd")));
    }
    /// <summary>
    /// Negative counts become zero. Results are newest first and cloned.
    /// </summary>
    public List<CallRecord> GetCalls(int count = 100) { lock(gate) return data.Calls.OrderByDescending(c=>c.Time).Take(Math.Max(0,count)).Select(Json.Clone).ToList(); }
    public CallRecord? GetCall(string id) { lock(gate) { var c=data.Calls.FirstOrDefault(x=>x.Id==id); return c==null ? null : Json.Clone(c); } }
    public List<Order> GetOrders(int count = int.MaxValue) { lock(gate) return data.Orders.OrderByDescending(o=>o.Created).Take(Math.Max(0,count)).Select(Json.Clone).ToList(); }
    public Order? GetOrder(string id) { lock(gate) { var o=data.Orders.FirstOrDefault(x=>x.Id==id); return o==null ? null : Json.Clone(o); } }
    public List<Order> GetOrdersForCall(string callId) { lock(gate) return data.Orders.Where(o=>o.CallId==callId).Select(Json.Clone).ToList(); }
    public List<RecordingRecord> GetRecordings(int count = int.MaxValue) { lock(gate) return data.Recordings.OrderByDescending(x=>x.Created).Take(Math.Max(0,count)).Select(Json.Clone).ToList(); }
    public List<MailRecord> GetMailLog(int count = 100) { lock(gate) return data.MailLog.OrderByDescending(x=>x.Created).Take(Math.Max(0,count)).Select(Json.Clone).ToList(); }
    public List<CallerContact> GetContacts(int count = int.MaxValue) { lock(gate) return data.Contacts.OrderByDescending(x=>x.LastSeen).Take(Math.Max(0,count)).Select(Json.Clone).ToList(); }
    public List<ConversationRecord> GetConversations(int count = 300) { lock(gate) return data.Conversations.OrderByDescending(x=>x.Started).Take(Math.Max(0,count)).Select(Json.Clone).ToList(); }
    public ConversationRecord? GetConversation(string id) { lock(gate) { var c=data.Conversations.FirstOrDefault(x=>x.Id==id); return c==null ? null : Json.Clone(c); } }
    /// <summary>
    /// Incomplete callbacks sort first, because false orders before true, and each group is ordered
    /// newest first.
    /// </summary>
    public List<CallbackRequest> GetCallbacks(int count = int.MaxValue) { lock(gate) return data.Callbacks.OrderBy(x=>x.Completed).ThenByDescending(x=>x.Created).Take(Math.Max(0,count)).Select(Json.Clone).ToList(); }
    public LicenseCache GetLicenseCache() { lock(gate) return Json.Clone(data.LicenseCache); }
}
