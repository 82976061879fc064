/*
 * Exercises the repository over a fresh TempFolder in each test: settings and data are changed
 * through SetSettings, UpdateData and the contact and suggestion methods, then read back through
 * Settings and Data. The migration test writes raw JSON files before any repository exists. It
 * then opens a second repository on the same folder to prove the upgraded settings were written to
 * disk, not only held in memory.
 */
using AnrufPilot.Core;
using Xunit;

namespace AnrufPilot.Tests.Core;

// Repository: migration of an old settings file, purge rules, contacts, knowledge.
public class RepositoryTests
{
    [Fact]
    public void OldSettingsFileIsMigrated()
    {
        using var folder = new TempFolder();
        Directory.CreateDirectory(folder.Path);
        // The file declares schema 1, empty question and command lists, an empty CTI default mode
        // and an old navigation list; each of these drives one assertion below.
        File.WriteAllText(Path.Combine(folder.Path, "settings.dat"), """
            {"Schema":1,"BusinessMode":"allgemein","Ai":{"CloudAnnouncements":true,"Model":"gpt-realtime-2.1-mini"},
             "Sip":{"Profile":"FRITZ!Box direkt","Server":"fritz.box"},"Assistant":{"Questions":[],"Commands":[]},
             "CtiServer":{"Lines":[{"AutoAssistant":true,"DefaultIncomingMode":""}]},
             "Navigation":[{"Key":"Übersicht"},{"Key":"Einrichtung"},{"Key":"CTI-Zentrale","Label":"Alt","Visible":false},{"Key":"Einstellungen"}]}
            """);
        // Both entries sit in a sending state; after opening, the order must read
        // OrderState.Unklar and the mail entry the string "Unklar".
        File.WriteAllText(Path.Combine(folder.Path, "data.dat"), """{"Orders":[{"Id":"o1","State":"Senden"}],"MailLog":[{"Id":"m1","State":"Wird gesendet"}]}""");
        // This first repository performs the migration; its Data is only read after a second
        // repository has reopened the folder.
        var repo = folder.Repository();
        var s = folder.Repository().Settings;   // reopened: the migration was stored
        Assert.Equal((7, "Taxi", "OpenAI", "OpenAI", "gpt-realtime-2.1"), (s.Schema, s.BusinessMode, s.Ai.ConversationEngine, s.Ai.AnnouncementEngine, s.Ai.Model));
        Assert.Equal("fritz.box", s.FritzMonitor.Host);
        // The empty lists from the file come back filled, with 8 questions and 3 commands.
        Assert.Equal((8, 3), (s.Assistant.Questions.Count, s.Assistant.Commands.Count));
        Assert.Equal((false, "Signalisieren"), (s.CtiServer.Lines[0].AutoAssistant, s.CtiServer.Lines[0].DefaultIncomingMode));
        // The four stored keys become a full list of 13 in a fixed order: missing keys are
        // inserted and the old "CTI-Zentrale" key appears as "CTI Server".
        Assert.Equal(["Übersicht", "Live-Monitor", "Einrichtung", "CTI Server", "Kontakte & Gespräche", "Fragen & Befehle", "Stimmen & Lokal", "Lizenz & Module",
            "Rechtliches", "Rückrufe", "Anschluss-Assistent", "E-Mail & Aufnahmen", "Einstellungen"], s.Navigation.Select(n => n.Key));
        // The renamed entry at index 3 does not keep the stored label "Alt" or Visible false; it
        // gets the label "CTI-Zentrale" and is visible again.
        Assert.Equal(("CTI-Zentrale", true), (s.Navigation[3].Label, s.Navigation[3].Visible));
        var d = repo.Data;
        Assert.Equal((OrderState.Unklar, "Unklar"), (d.Orders[0].State, d.MailLog[0].State));
    }

    [Fact]
    public void PurgeKeepsOpenAndUnclearEntries()
    {
        using var folder = new TempFolder();
        var repo = folder.Repository();
        // The 30-day limit only counts for Purge once it has been passed to SetSettings.
        var s = repo.Settings; s.RetentionDays = 30; repo.SetSettings(s);
        repo.StoreRecording(new RecordingRecord { CallId = "c" }, [1, 2, 3]);
        var old = DateTimeOffset.UtcNow.AddDays(-40);
        repo.UpdateData(d =>
        {
            // Only 8 days old, well inside the 30 days, yet the recording and its file are
            // expected to be gone, so recordings are not kept by RetentionDays alone.
            d.Recordings[0].Created = DateTimeOffset.UtcNow.AddDays(-8);
            // Old entries that are completed go, old open ones stay, and new ones stay even when
            // completed; the Orders, MailLog, Conversations and Calls lists test the same age
            // rule.
            d.Callbacks = [new() { Name = "alt erledigt", Created = old, Completed = true }, new() { Name = "alt offen", Created = old }, new() { Name = "neu erledigt", Completed = true }];
            d.Orders = [new() { Id = "entwurf", Created = old }, new() { Id = "unklar", Created = old, State = OrderState.Unklar }, new() { Id = "neu" }];
            d.MailLog = [new() { Subject = "alt", Created = old, State = "Server hat angenommen" }, new() { Subject = "unklar", Created = old, State = "Unklar" }];
            d.Conversations = [new() { Id = "alt", Started = old }, new() { Id = "neu" }];
            d.Calls = [new() { Id = "alt", Time = old }, new() { Id = "neu" }];
        });
        // After Purge only entries that are recent, still open or in an unclear state remain, as
        // the assertions trace item by item.
        repo.Purge();
        var data = repo.Data;
        Assert.Empty(data.Recordings);
        Assert.Empty(Directory.GetFiles(Path.Combine(folder.Path, "Aufnahmen")));
        Assert.Equal(["alt offen", "neu erledigt"], data.Callbacks.Select(x => x.Name));
        Assert.Equal(["unklar", "neu"], data.Orders.Select(x => x.Id));
        Assert.Equal(["unklar"], data.MailLog.Select(x => x.Subject));
        Assert.Equal(["neu"], data.Conversations.Select(x => x.Id));
        Assert.Equal(["neu"], data.Calls.Select(x => x.Id));
    }

    [Fact]
    public void ContactsMatchAcrossNumberFormats()
    {
        using var folder = new TempFolder();
        var repo = folder.Repository();
        // "12" is stored as a contact, but with two digits it can never match by the six-digit
        // suffix rule.
        repo.UpsertContact("+49 30 1234567", "Max Muster");
        repo.UpsertContact("12", "Zu kurz");
        // The national form 030… finds the contact saved as +49 30 ….
        Assert.Equal("Max Muster", repo.FindContact("0301234567")?.Name);
        Assert.Equal("Max Muster", repo.FindContact("1234567")?.Name);   // suffix of at least 6 digits
        // Four digits are below the six-digit suffix, so nothing matches.
        Assert.Null(repo.FindContact("4567"));
        repo.UpsertContact("0301234567", "Max M.");
        // Upserting the national form updates the same contact: still one entry, the new name, and
        // Calls raised to 2.
        Assert.Equal((1, "Max M.", 2), (repo.GetContacts().Count, repo.GetContacts()[0].Name, repo.GetContacts()[0].Calls));
        // The 0049 prefix is treated like +49; the second call, with the name already set, reports
        // false.
        Assert.True(repo.SetContactNameFromCti("0049 30 1234567", "Maximilian"));
        Assert.False(repo.SetContactNameFromCti("+49301234567", "Maximilian"));
        Assert.Equal(("0301234567", "Maximilian"), (repo.GetContacts().Single().Phone, repo.GetContacts().Single().Name));
    }

    [Fact]
    public void SetSettingsKeepsSuggestionsTheCallerNeverSaw()
    {
        using var folder = new TempFolder();
        var repo = folder.Repository();
        // edit is taken before the suggestion exists, so the caller has never seen it.
        var edit = repo.Settings;
        repo.AddSuggestion("Preis Flughafen", "Bis zum Flughafen etwa 40 Euro.");
        edit.Company = "Taxi Nord"; repo.SetSettings(edit);
        Assert.Equal(("Taxi Nord", 1), (repo.Settings.Company, repo.Settings.Knowledge.Count));
        // SetSettings also adds the kept suggestion to the caller's object, which lets the later
        // edits approve and clear it.
        Assert.Single(edit.Knowledge);
        // Rules.Knowledge yields an empty string while the entry is not approved.
        Assert.Equal("", Rules.Knowledge(repo.Settings, "Was kostet es zum Flughafen?"));   // not approved yet
        edit.Knowledge[0].Approved = true; repo.SetSettings(edit);
        Assert.StartsWith("Preis Flughafen: Bis zum", Rules.Knowledge(repo.Settings, "Was kostet es zum Flughafen?"));
        edit.Knowledge.Clear(); repo.SetSettings(edit);   // the caller knew the entry: deleting it is meant
        Assert.Empty(repo.Settings.Knowledge);
    }
}
