/*
 * Builds four settings pages (Einrichtung, Ansagen, Zeitpläne, Gesprächsabläufe) from shared
 * control helpers such as Group, Field, Choice, Number, Target and Grid. Each control's callback
 * writes straight into the `edit` settings object, so changes stay pending until Save runs; on
 * these pages only the MPC login check calls Save. Actions that add or remove list items, or that
 * change which fields a page shows, call Navigate to rebuild the page from `edit`. Announcement
 * previews share one `player` field, which Preview replaces on each call.
 */
using System.Globalization;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Groups appear in the order they are added, so moving a block here changes the page layout;
    /// the two helper calls insert their controls at the point where they are called.
    /// </summary>
    void Setup()
    {
        Title("Einrichtung", "SIP über LAN/WLAN nimmt Anrufe ohne Telefonanlagentreiber entgegen. TAPI ergänzt optional die Anrufsignalisierung und kann Anrufe – soweit vom Treiber unterstützt – an diese Nebenstelle übergeben.");
        var sip = Group("Anlage und Anschluss");
        sip.Controls.Add(Choice("Verbindungsprofil", edit.Sip.Profile, PhoneProfiles.Names, v =>
        {
            // Profiles may only change while telephony is stopped; the exception aborts the change
            // before the profile touches the settings being edited.
            if (running) throw new InvalidOperationException("Telefonie zuerst stoppen.");
            // The server is read before Apply because Apply can overwrite edit.Sip.Server;
            // comparing the two values afterwards shows whether the profile switched to another
            // system.
            string oldServer = edit.Sip.Server;
            PhoneProfiles.Apply(edit, v);
            // Switching to a profile with a different server clears user and password, so
            // credentials for the old system are never sent to the new one; an unchanged server
            // keeps them.
            if (oldServer != edit.Sip.Server) { edit.Sip.User = ""; edit.Sip.Password = ""; }
            status.Text = "Profil übernommen. SIP-Zugang prüfen und speichern.";
            // Rebuilding the page is posted with BeginInvoke so it runs after this change handler
            // returns, since it replaces the control that is raising the event.
            BeginInvoke(() => Navigate("Einrichtung"));
        }));
        // Only the two listed strings can be chosen, and the chosen string is stored as it is.
        sip.Controls.Add(Choice("Betriebsart", edit.BusinessMode, new[] { "Allgemein", "Taxi" }, v => edit.BusinessMode = v));
        sip.Controls.Add(Actions(
            Button("Anleitung für dieses Profil", () => MessageBox.Show(this, PhoneProfiles.Help(edit.Sip.Profile), edit.Sip.Profile), false),
            Button("Profilfelder neu anzeigen", () => Navigate("Einrichtung"), false)));

        var connection = Group("1 · Telefonanlage / Router verbinden");
        // Server and user are trimmed as they are typed, but the password below is stored
        // untrimmed, so spaces at either end of it are kept.
        connection.Controls.Add(Field("Anlagen-IP / SIP-Server", edit.Sip.Server, v => edit.Sip.Server = v.Trim()));
        connection.Controls.Add(Field("SIP-Benutzer / Nebenstelle", edit.Sip.User, v => edit.Sip.User = v.Trim()));
        connection.Controls.Add(Field("SIP-Passwort", edit.Sip.Password, v => edit.Sip.Password = v, true));
        connection.Controls.Add(Check("Als SIP-Nebenstelle anmelden", edit.Sip.Register, v => edit.Sip.Register = v));
        connection.Controls.Add(new Label { Text = "Diese Daten gehören zur neuen internen SIP-Nebenstelle, nicht zu Ihrem Telefonanbieter. Der PC muss mit dem Router oder der Anlage im vertrauenswürdigen LAN oder VPN verbunden sein.", AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = muted });
        // The method group is passed directly, so the button runs ShowConnectionDiagnostics with
        // no wrapper of its own.
        connection.Controls.Add(Button("Verbindung prüfen", ShowConnectionDiagnostics, primary: true));
        AddTelephonyConnectionSettings();


        var tapi = Group("2 · Zentrale TAPI-/Leitungsverteilung");
        tapi.Controls.Add(new Label { Text = "Empfohlen ab Version 1.7: Anlagen-TAPI nicht mehr hier einzeln konfigurieren. Öffne die CTI-Zentrale. Dort erkennt der AnrufPilot 64/32 Bit automatisch, zeigt alle Leitungen, verteilt die gewünschte Rufsignalisierung an Clients und steuert KI/Umleitung pro Leitung und Zeitregel.", AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = muted });
        // The detect button awaits line detection before it opens the CTI page, so that page is
        // built after detection has finished.
        tapi.Controls.Add(Actions(
            Button("CTI-Zentrale öffnen", () => Navigate("CTI Server"), primary: true),
            AsyncButton("TAPI/SIP automatisch erkennen", async () => { await DetectCtiLinesAsync(); Navigate("CTI Server"); })));
        // This flag only records the legacy single-TAPI setting; the page itself does not start or
        // stop anything when it changes.
        tapi.Controls.Add(Check("Alten Einzel-TAPI-Modus nur für Kompatibilität verwenden", edit.Tapi.Enabled, v => edit.Tapi.Enabled = v));
        tapi.Controls.Add(new Label { Text = "Der alte Einzel-TAPI-Modus ist nur für bestehende Sonderkonfigurationen gedacht. Wenn die CTI-Zentrale aktiv ist, wird er automatisch nicht parallel gestartet, damit ein Anruf nicht doppelt überwacht oder versehentlich zweimal umgeleitet wird.", AutoSize = true, MaximumSize = new Size(800,0), ForeColor = muted });

        var sipFlow = Group("3 · Direkter SIP-Ablauf und Ausfallziel");
        sipFlow.Controls.Add(Check("Direkte SIP-Anrufe automatisch annehmen und Ablauf starten", edit.DirectSipFlowEnabled, v => edit.DirectSipFlowEnabled = v));
        sipFlow.Controls.Add(Check("KI-Ausfallziel / Zentrale verwenden", edit.UseFallbackNode, v => edit.UseFallbackNode = v));
        // The phone field is added only if a node with id "handy" exists. The callback captures
        // that node object, so edits go to it directly rather than through a lookup.
        var mobile = edit.Nodes.Find(n => n.Id == "handy");
        // Spaces are removed so that "0171 234 567" is stored as "0171234567".
        if (mobile is not null) sipFlow.Controls.Add(Field("Handy / Weiterleitungsziel", mobile.Phone, v => mobile.Phone = v.Replace(" ", "")));
        // This selector and the ones on the Zeitpläne and Gesprächsabläufe pages all write
        // edit.StartNode, so the value last chosen on any of them wins.
        sipFlow.Controls.Add(Target("Startablauf für Anrufe, die direkt am AnrufPilot-SIP ankommen", edit.StartNode, v => edit.StartNode = v));
        sipFlow.Controls.Add(Target("KI-Ausfall / Zentrale", edit.FallbackNode, v => edit.FallbackNode = v));
        sipFlow.Controls.Add(new Label { Text = "Für die aktuellen CTI/TAPI-Tests kannst du beide Schalter deaktivieren. Dann greift der direkte SIP-Ablauf nicht ein. Diese Einstellung ändert KEINE TAPI/CTI-Leitung und löst keine automatische Umleitung aus. Verhalten je Anlagenleitung wird ausschließlich unter CTI-Zentrale → Verhalten & Zeiten festgelegt.", AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = muted });
        // The first button sets the same three values as StartDirectSipWithAssistant but shows a
        // different status text and rebuilds Einrichtung instead of opening the connection
        // assistant.
        sipFlow.Controls.Add(Actions(
            Button("Direkte SIP-Anrufe mit KI starten", () => { edit.DirectSipFlowEnabled = true; edit.Assistant.Enabled = true; edit.StartNode = "ki"; status.Text = "Direkter SIP-Ablauf startet bei der KI. CTI/TAPI-Leitungen bleiben unverändert."; Navigate("Einrichtung"); }, true),
            AsyncButton("Ansage und Ablauf lokal testen", Simulate)));

        var transfer = Group("Weiterleitung");
        // The stored value is the literal string "REFER" or "Brücke"; any code that reads
        // TransferMethod has to compare against these exact spellings.
        transfer.Controls.Add(Choice("Verbindungsart", edit.Sip.TransferMethod, new[] { "REFER", "Brücke" }, v => edit.Sip.TransferMethod = v));
        // The ring time is limited to 10–60 seconds by the input; the decimal is cast to int.
        transfer.Controls.Add(Number("Ziel klingeln lassen (Sek.)", edit.Sip.DialTimeoutSeconds, 10, 60, v => edit.Sip.DialTimeoutSeconds = (int)v));
        transfer.Controls.Add(Field("Optionale Amtskennziffer", edit.Sip.DialPrefix, v => edit.Sip.DialPrefix = v.Trim()));
        transfer.Controls.Add(new Label { Text = "Brücke: PC bleibt im Gespräch und benötigt zwei Verbindungen. Externe Weiterleitung kann Telefonkosten verursachen. REFER: Übergabe durch die Anlage, sofern unterstützt.", AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = muted });

        // The MPC fields are trimmed except the client secret and the tenant id, which are stored
        // exactly as typed.
        var dispatchScreen = Group("4 · MPC / TARIS Dispatch · Lizenzmodul");
        dispatchScreen.Controls.Add(Check("MPC-Anbindung verwenden", edit.Mpc.Enabled, v => edit.Mpc.Enabled = v));
        dispatchScreen.Controls.Add(Field("API-Basisadresse", edit.Mpc.BaseUrl, v => edit.Mpc.BaseUrl = v.Trim()));
        dispatchScreen.Controls.Add(Field("Token-Adresse", edit.Mpc.TokenUrl, v => edit.Mpc.TokenUrl = v.Trim()));
        dispatchScreen.Controls.Add(Field("OAuth Client-ID", edit.Mpc.ClientId, v => edit.Mpc.ClientId = v.Trim()));
        dispatchScreen.Controls.Add(Field("OAuth Client-Secret", edit.Mpc.ClientSecret, v => edit.Mpc.ClientSecret = v, true));
        dispatchScreen.Controls.Add(Field("MPC API-Key", edit.Mpc.ApiKey, v => edit.Mpc.ApiKey = v.Trim(), true));
        dispatchScreen.Controls.Add(Field("Mandant / clientID", edit.Mpc.TenantId, v => edit.Mpc.TenantId = v));
        // A lead time of 0–240 minutes and a ride duration of 1–600 minutes are enforced by the
        // number inputs.
        dispatchScreen.Controls.Add(Number("Vorlauf (Minuten)", edit.Mpc.LeadMinutes, 0, 240, v => edit.Mpc.LeadMinutes = (int)v));
        dispatchScreen.Controls.Add(Number("Vorgabe Fahrtdauer (Min.)", edit.Mpc.DurationMinutes, 1, 600, v => edit.Mpc.DurationMinutes = (int)v));
        dispatchScreen.Controls.Add(Check("Automatisch bestellen – mit Datenvorlesen und Bestätigung durch Taste 1", edit.Mpc.AutomaticBooking, v => edit.Mpc.AutomaticBooking = v));

        // Order matters: the licence check throws before anything happens, Save persists the
        // current fields so the login test uses what is on screen, and only then is the login
        // attempted.
        dispatchScreen.Controls.Add(Actions(Button("easyPreis-Profil importieren", ImportMpc), AsyncButton("MPC-Anmeldung prüfen", async () => { ((ILicenseAccess)license).Require("dispatch-mpc"); Save(); await mpc.CheckLoginAsync(shutdown.Token); MessageBox.Show(this, "MPC-Anmeldung erfolgreich. Es wurde kein Auftrag angelegt.", "MPC"); })));
        AddDispatchOptions();
    }

    /// <summary>
    /// Imports an MPC profile from a JSON file chosen by the user and rebuilds the Einrichtung page
    /// so that its fields show the imported values.
    /// </summary>
    void ImportMpc()
    {
        using var dialog = new OpenFileDialog { Filter = "JSON-Profil|*.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The import replaces the whole Mpc section, including secrets, and it is only kept once
        // the user saves.
        edit.Mpc = MpcClient.ImportProfile(File.ReadAllText(dialog.FileName));
        Navigate("Einrichtung");
        status.Text = "Profil übernommen. Bitte prüfen und speichern.";
    }

    /// <summary>
    /// Builds the announcement page: a grid bound to edit.Announcements, with buttons that pass
    /// that grid to the announcement helpers so each helper can act on the current row.
    /// </summary>
    void Announcements()
    {
        Title("Ansagen", "Text eingeben oder eine eigene WAV-Datei verwenden. Erzeugte Ansagen werden lokal wiederverwendet; pro Abspielen fallen keine KI-Tokens an.");
        var grid = Grid(edit.Announcements, ("Name", "Name"), ("Text", "Ansagetext"), ("WavFile", "Eigene WAV-Datei"));
        // The grid is filled by column weight, so a weight of 250 gives the text column a larger
        // share of the width than the other columns.
        grid.Columns["Text"]!.FillWeight = 250;
        Add(grid);
        Add(Actions(
            Button("Neue Ansage", AddAnnouncement),
            Button("Gewählte löschen", () => RemoveAnnouncement(grid)),
            Button("WAV importieren", () => ImportAnnouncementWave(grid)),
            AsyncButton("Anhören", () => PreviewSelectedAnnouncement(grid), true),
            Button("Wiedergabe stoppen", StopPreview)));

        var engine = Group("Stimme für Ansagen");
        engine.Controls.Add(Choice("Sprachausgabe", edit.Ai.AnnouncementEngine, new[] { "Lokal", "OpenAI", "Windows" }, SetAnnouncementEngine));
        engine.Controls.Add(Button("Lokale Stimmen und Hörprobe", () => Navigate("Stimmen & Lokal"), false));
        engine.Controls.Add(Choice("Cloud-Stimme", edit.Ai.Voice, new[] { "marin", "cedar", "coral", "sage", "alloy", "ash" }, SetVoice));
        string[] windowsVoices;
        // An empty first entry means no particular Windows voice; if listing the voices fails,
        // that entry is the only choice left and the page still opens.
        try { windowsVoices = new[] { "" }.Concat(AnnouncementService.Voices()).ToArray(); }
        catch { windowsVoices = new[] { "" }; }
        engine.Controls.Add(Choice("Windows-Stimme", edit.Ai.WindowsVoice, windowsVoices, SetWindowsVoice));
        engine.Controls.Add(new Label { Text = "Ohne Cloud-Stimme wird die deutsche Windows-Sprachausgabe verwendet. Ein eigener WAV-Mitschnitt kann die Ansage ersetzen. Bei KI-Stimmen wird der KI-Hinweis in der Begrüßung benötigt.", AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = muted });
    }

    /// <summary>
    /// Converts the announcement to PCMU audio through the speech service, wraps it as WAV in
    /// memory and plays it through the shared player.
    /// </summary>
    async Task Preview(Announcement a)
    {
        // The audio is fetched before the old player is stopped, so a preview that is already
        // playing keeps going until the new audio is ready.
        var pcm = await speech.GetPcmuAsync(a, edit, shutdown.Token);
        // The earlier player is stopped and disposed before it is replaced, so two previews never
        // overlap and the old stream is released.
        player?.Stop();
        player?.Dispose();
        // The player reads from this MemoryStream, so the stream has to live as long as the
        // player; disposing the player on the next preview releases both.
        player = new(new MemoryStream(WaveAudio.ToWave(pcm)));
        player.Play();
    }

    /// <summary>
    /// Builds the schedule page. Rules are edited in the grid, and the extra combo column links
    /// each rule to a flow step by its Id while showing the step's Name.
    /// </summary>
    void Schedules()
    {
        Title("Zeitpläne", "Die erste passende Regel gewinnt: kleinere Prioritätszahl zuerst. Nachtregeln gehören zum Starttag. Gleiche Start- und Endzeit bedeutet ganztägig.");
        // The properties named here become grid columns, and the FillWeight lines below look the
        // Name, Days and Enabled columns up by these same names.
        var grid = Grid(edit.Schedules, ("Enabled", "An"), ("Name", "Bezeichnung"), ("Priority", "Priorität"), ("Days", "Wochentage"), ("Start", "Ab"), ("End", "Bis"), ("FromDate", "Von Datum"), ("ToDate", "Bis Datum"));
        // The step list is copied with ToList at render time, so steps added later only show up
        // after the page is navigated again.
        grid.Columns.Add(new DataGridViewComboBoxColumn { DataPropertyName = nameof(ScheduleRule.Node), HeaderText = "Ablauf starten", DataSource = edit.Nodes.ToList(), ValueMember = "Id", DisplayMember = "Name", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        Add(grid);
        grid.Columns["Name"]!.FillWeight = 160;
        grid.Columns["Days"]!.FillWeight = 150;
        grid.Columns["Enabled"]!.FillWeight = 45;
        Add(Actions(
            Button("Zeitregel hinzufügen", () => { edit.Schedules.Add(new()); Navigate(page); }, primary: true),
            Button("Gewählte löschen", () => { if (grid.CurrentRow?.DataBoundItem is ScheduleRule rule) { edit.Schedules.Remove(rule); Navigate(page); } }),
            Button("Regeln prüfen", () => { CommitGrids(); var issues = Rules.Validate(edit); MessageBox.Show(this, issues.Count == 0 ? "Regeln sind schlüssig." : string.Join("\n", issues), "Prüfung"); })));
        var now = Group("Aktuelle Auswahl");
        // This is worked out once when the page is built and does not update while the page stays
        // open.
        now.Controls.Add(new Label { Text = "Jetzt würde starten: " + (edit.Nodes.Find(n => n.Id == Rules.StartNode(edit, DateTimeOffset.UtcNow))?.Name ?? "Kein gültiger Schritt"), AutoSize = true });
        now.Controls.Add(Target("Wenn keine Zeitregel passt", edit.StartNode, v => edit.StartNode = v));
        Note("Wochentage: Mo,Di,Mi,Do,Fr,Sa,So. Uhrzeiten: 06:00 oder 18:30. Optional können Datumsgrenzen für Urlaub und Feiertage gesetzt werden. Zeitzone: " + edit.TimeZone + ".");
    }

    /// <summary>
    /// Builds the flow page: a read-only list of steps, the step editor that follows the selected
    /// row, and the selectors for the start and fallback steps.
    /// </summary>
    void Flows()
    {
        Title("Gesprächsabläufe", "Jeder Schritt kann eine Ansage abspielen, warten, eine Taste abfragen, weiterverbinden, die KI starten oder auflegen. Ziele lassen sich frei verbinden.");
        var grid = Grid(edit.Nodes, ("Name", "Schritt"));
        // The grid is read-only here; steps are edited in the editor below, which follows the
        // current row.
        grid.ReadOnly = true;
        grid.Height = 220;
        Add(grid);
        Add(Actions(
            Button("Schritt hinzufügen", AddFlowNode, primary: true),
            Button("Gewählten löschen", () =>
                { if (grid.CurrentRow?.DataBoundItem is FlowNode n && n.Id != "hinweis" && n.Id != "handy" && n.Id != "warteschlange" && n.Id != "auflegen") { edit.Nodes.Remove(n); Navigate(page); } }),
            Button("Start: Ansage → Handy", () => { edit.StartNode = "hinweis"; Navigate(page); })));
        var editor = Group("Schritt bearbeiten");
        // Every selection change rebuilds the editor for the new row; the direct call below fills
        // the editor for the row that is selected when the page is first built.
        grid.SelectionChanged += (_, _) => RefreshNodeEditor(grid, editor);
        RefreshNodeEditor(grid, editor);
        var settings = Group("Einstieg und Zentrale");
        // The method-group setters write the same start and fallback fields as the Target controls
        // on the Einrichtung page.
        settings.Controls.Add(Target("Standard-Startschritt", edit.StartNode, SetStartNode));
        settings.Controls.Add(Target("Zentrale bei KI-Übergabe", edit.FallbackNode, SetFallbackNode));

    }
}
