/*
 * Opens the real main window through WindowHost and drives its pages the way a user would:
 * navigating, editing flows and schedules, purging history, saving encrypted preferences, and
 * handling legal data, callbacks and contacts. Results are read from MainForm's edited settings or
 * from the repository. Most tests end with AssertClean, so any unexpected dialog or UI exception
 * fails them.
 */
using System.Windows.Forms;
using Xunit;
using AnrufPilot.Core;

namespace AnrufPilot.Tests.Windows;

[Collection("window")]
public sealed class WindowTests
{
    /// <summary>Every key routed by MainForm.Navigate.</summary>
    private static readonly string[] Pages = ["Übersicht", "Live-Monitor", "CTI Server", "Anschluss-Assistent", "E-Mail & Aufnahmen", "Einrichtung", "Fragen & Befehle",
        "Kontakte & Gespräche", "Stimmen & Lokal", "Lizenz & Module", "Rechtliches", "Rückrufe", "Ansagen", "Zeitpläne", "Abläufe", "KI & Wissen", "Aufträge", "Verlauf", "Einstellungen"];

    [Fact]
    public void FreshDataFolderListsAndOpensEveryPage() => WindowHost.Run(w =>
    {
        // Every page key must appear in the navigation. Each page is then opened through its
        // sidebar button, which is found by the entry's label, not by its key.
        Assert.Empty(Pages.Except(w.Edit.Navigation.Select(n => n.Key)));
        foreach (var page in Pages)
        {
            WindowHost.All<Button>(w.Get<FlowLayoutPanel>("sidebar")).First(b => b.Text == w.Edit.Navigation.First(n => n.Key == page).Label).PerformClick();
            WindowHost.Pump();
            Assert.Equal(page, w.Get<string>("page"));
            Assert.True(w.Content.Controls.Count > 1, page);
        }
        w.AssertClean();
    });

    [Fact]
    public void FlowEditorWorksOnTheCoreFlowNode() => WindowHost.Run(w =>
    {
        w.Open("Abläufe");
        Assert.Equal("wilkommen", w.Edit.StartNode);
        Assert.Equal("wilkommen", w.In<ComboBox>("Standard-Startschritt").SelectedValue);
        int count = w.Edit.Nodes.Count;
        w.Click("Schritt hinzufügen");
        // The new step is appended, so its row index equals the old count.
        w.Select(w.Grid(), count);
        w.Choose("Aktion", nameof(NodeAction.Weiterleiten));
        w.Type("Zielnummer", "0171 234567");
        var added = w.Edit.Nodes[count];
        // The space typed into the number is gone in the stored phone value.
        Assert.Equal((NodeAction.Weiterleiten, "0171234567"), (added.Action, added.Phone));
        w.Click("Gewählten löschen");
        Assert.Equal(count, w.Edit.Nodes.Count);
        w.AssertClean();
    });

    [Fact]
    public void SchedulesShowTheStartStepAndCheckTheRules() => WindowHost.Run(w =>
    {
        w.Open("Zeitpläne");
        w.Click("Zeitregel hinzufügen");
        var rule = w.Edit.Schedules.Single();
        (rule.Days, rule.Start, rule.End) = ("Mo,Di,Mi,Do,Fr,Sa,So", "00:00", "00:00");
        // The page is opened again after the rule was changed directly, so its preview reflects
        // the new rule. A rule covering all days from 00:00 to 00:00 yields Geschlossen.
        w.Open("Zeitpläne");
        Assert.Contains("Jetzt würde starten: Geschlossen", w.Labels());
        // The check result comes up as a dialog, which the watcher logs and cancels; this is why
        // this test skips AssertClean.
        w.Click("Regeln prüfen");
        Assert.Contains(w.Dialogs, d => d.StartsWith("Prüfung") && d.Contains("Zur Zentrale: Weiterleitungsnummer fehlt"));
    });

    [Fact]
    public void HistoryPurgeDropsExpiredCallsAndTheDashboardCountsToday() => WindowHost.Run(w =>
    {
        // The 400-day-old call falls to the purge. The other call, left at its default time,
        // remains and counts as today on the dashboard.
        w.Repo.UpdateData(d => d.Calls.AddRange([new CallRecord { Id = "alt", Time = DateTimeOffset.UtcNow.AddDays(-400) }, new CallRecord { Id = "neu" }]));
        w.Open("Verlauf");
        Assert.Equal(2, w.Grid().Rows.Count);
        w.Click("Abgelaufene Daten jetzt löschen");
        Assert.Equal(["neu"], w.Repo.GetCalls().Select(c => c.Id));
        w.Open("Übersicht");
        Assert.StartsWith("1 Anrufe", w.Get<Label>("summary").Text);
        Assert.Single(w.Grid().Rows.Cast<DataGridViewRow>());
        // "Gewähltes Gespräch beenden" ends the current row, which stays on the chosen call across a refresh.
        w.Repo.UpdateData(d => d.Calls.Add(new CallRecord { Id = "zweit" }));
        w.Call("RefreshLive");
        w.Select(w.Grid(), 1);
        // The id of row 1 is remembered. After another RefreshLive, the current row must still be
        // that record.
        var chosen = ((CallRecord)w.Grid().CurrentRow!.DataBoundItem).Id;
        w.Call("RefreshLive");
        Assert.Equal(chosen, ((CallRecord)w.Grid().CurrentRow!.DataBoundItem).Id);
        w.AssertClean();
    });

    [Fact]
    public void PreferencesMoveTheMenuAndAreKeptEncryptedAcrossARestart()
    {
        var folder = WindowHost.NewFolder();
        WindowHost.Run(w =>
        {
            w.Open("Einstellungen");
            // Row 0 is the first menu entry. Moving it down swaps the first two entries, which the
            // second run reads back.
            w.Select(w.Grid(), 0);
            w.Click("Menüeintrag nach unten");
            w.Choose("Telefonie starten", "Zeitplan");
            w.Click("Windows-Autostart aktivieren");
            // The Run value must hold the quoted executable path. Removing it afterwards leaves
            // the user's autostart as it was.
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Application.ExecutablePath + "\"", run?.GetValue("FL AnrufPilot"));
            w.Click("Windows-Autostart entfernen");
            // Speichern lies outside the content panel, so the search starts at the form.
            w.Click("Speichern", w.Form);
            w.AssertClean();
        }, folder);
        // The chosen start mode must not appear as plain text in settings.dat, because the
        // repository stores the file encrypted.
        Assert.DoesNotContain("Zeitplan", File.ReadAllText(Path.Combine(folder, "settings.dat")));
        // A second window over the same folder reads the saved navigation order and start mode
        // back.
        WindowHost.Run(w =>
        {
            Assert.Equal(("Live-Monitor", "Übersicht", "Zeitplan"), (w.Edit.Navigation[0].Key, w.Edit.Navigation[1].Key, w.Edit.TelephonyStartMode));
            Assert.Equal("Übersicht", WindowHost.All<Button>(w.Get<FlowLayoutPanel>("sidebar")).ElementAt(1).Text);
        }, folder);
    }

    [Fact]
    public void LegalPageChecksTheRequiredProviderData() => WindowHost.Run(w =>
    {
        w.Open("Rechtliches");
        Assert.Contains("Noch ergänzen: Anbieter, Inhaber / Verantwortlicher, Anschrift, PLZ / Ort, geschäftliche E-Mail", w.Labels());
        // Filling the five fields listed as missing turns the hint into the confirmation.
        foreach (var (label, text) in new[] { ("Anbieter / Marke", "Taxi Muster"), ("Inhaber / Verantwortlicher", "Eva Muster"), ("Straße / Hausnummer", "Hauptstraße 1"), ("PLZ / Ort", "12345 Musterstadt"), ("Geschäftliche E-Mail", "info@taxi-muster.example") })
            w.Type(label, text);
        w.Click("Angaben speichern");
        Assert.Contains("✓ Die grundlegenden Anbieter-Kontaktdaten sind eingetragen.", w.Labels());
        Assert.Equal("Taxi Muster", w.Repo.Settings.Legal.ProviderName);
        w.AssertClean();
    });

    [Fact]
    public void CallbacksAreMarkedDoneAndReopened() => WindowHost.Run(w =>
    {
        w.Repo.UpdateData(d => d.Callbacks.Add(new CallbackRequest { Id = "r1", Name = "Eva", Phone = "0301234567", Reason = "Rückruf" }));
        w.Open("Rückrufe");
        // The toggle acts on the selected row, so a row is chosen before each click.
        w.Select(w.Grid(), 0);
        w.Click("Erledigt / wieder öffnen");
        Assert.True(w.Repo.GetCallbacks().Single().Completed);
        w.Select(w.Grid(), 0);
        w.Click("Erledigt / wieder öffnen");
        Assert.False(w.Repo.GetCallbacks().Single().Completed);
        w.AssertClean();
    });

    [Fact]
    public void ContactsAreEditedAndForgottenAndConversationsDeleted() => WindowHost.Run(w =>
    {
        w.Repo.UpdateData(d => d.Conversations.Add(new ConversationRecord { Id = "c1", CallerNumber = "0301234567", Summary = "Fahrt bestellt" }));
        w.Open("Kontakte & Gespräche");
        // The contact editor is the dialog with two text boxes; it is filled and confirmed with
        // OK. Any other dialog, such as a delete confirmation, is answered with Yes.
        w.OnDialog = f =>
        {
            var boxes = WindowHost.All<TextBox>(f).ToList();
            if (boxes.Count == 2) { (boxes[0].Text, boxes[1].Text) = ("+49 30 1234567", "Eva Muster"); }
            f.DialogResult = boxes.Count == 2 ? DialogResult.OK : DialogResult.Yes;
            return true;
        };
        w.Click("Kontakt anlegen / ändern");
        // The entered international number is stored in national form without spaces.
        Assert.Equal(("Eva Muster", "0301234567"), (w.Repo.GetContacts().Single().Name, w.Repo.GetContacts().Single().Phone));
        // Grid 1 lists conversations and grid 0 lists contacts, following the order in which the
        // page's controls are walked.
        w.Select(w.Grid(1), 0);
        w.Click("Gewählten Gesprächsdatensatz löschen");
        Assert.Empty(w.Repo.GetConversations());
        w.Select(w.Grid(0), 0);
        w.Click("Gewählten Kontakt vergessen");
        Assert.Empty(w.Repo.GetContacts());
    });
}
