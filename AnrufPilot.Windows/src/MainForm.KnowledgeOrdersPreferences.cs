/*
 * Builds four pages of the main form (knowledge, ride orders, call history and preferences) and
 * adds the helpers behind their buttons: telephony start-mode scheduling, the Windows autostart
 * entry, a setup help box and a local flow simulation. Most controls read their value from the
 * shared edit settings object and write back through a setter lambda. Orders and calls come from
 * repo instead. After a button changes a bound list or an order, the code calls Navigate with page
 * or the page name so the page is built again from current data. Both the schedule check and the
 * preferences page pick the start mode from TelephonyStartMode first and fall back to AutoConnect.
 */
using System.Diagnostics;
using AnrufPilot.Core;
using Microsoft.Win32;
using System.Text.Json;

namespace AnrufPilot.Windows;

internal sealed partial class MainForm : Form
{
    private void Knowledge()
    {
        Title("KI & Wissen", "Natürliche Gespräche mit kurzen Antworten. Neue Informationen werden vorgeschlagen und erst nach Ihrer Freigabe verwendet; das Grundmodell wird nicht selbstständig umtrainiert.");
        var ai = Group("Sprachassistent · einfache Steuerung");
        ai.Controls.Add(Choice("Sprache", LanguageLabel(edit.Ai.Language), SimpleLanguages, v => edit.Ai.Language = LanguageCode(v)));
        // AiPreset supplies the current selection and ApplyAiPreset receives the chosen label, so
        // all mapping between these labels and the underlying AI settings happens there.
        ai.Controls.Add(Choice("Intelligenz", AiPreset(), ["Kostenlos lokal · maximale Qualität", "Kostenlos lokal · empfohlen", "Kostenlos lokal · schnell", "Kostenlos lokal · leicht", "Cloud · Realtime"], ApplyAiPreset));
        ai.Controls.Add(Field("So soll sich mein AnrufPilot verhalten", edit.Ai.Instructions, v => edit.Ai.Instructions = v, multi: true));
        ai.Controls.Add(Check("Aus Gesprächen Verbesserungsvorschläge sammeln", edit.Ai.EnableLearningSuggestions, v => edit.Ai.EnableLearningSuggestions = v));
        ai.Controls.Add(Actions(Button("Stimme auswählen / Hörprobe", () => Navigate("Stimmen & Lokal"), true), Button("Fragen & Befehle", () => Navigate("Fragen & Befehle"))));
        ai.Controls.Add(new Label { Text = "Lernfähig bedeutet hier kontrolliert: bekannte Namen, Gesprächsfelder und Wissensvorschläge können gespeichert werden. Das Grundmodell ändert sich nicht heimlich selbst; neue Firmenantworten werden erst nach deiner Freigabe verwendet.", AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted });

        var openai = Group("Cloud-Expertenoptionen · nur nötig, wenn Cloud gewählt ist");
        // The key and model name are trimmed on every change, so pasted leading or trailing
        // whitespace is never stored.
        openai.Controls.Add(Field("OpenAI API-Schlüssel", edit.Ai.ApiKey, v => edit.Ai.ApiKey = v.Trim(), secret: true));
        openai.Controls.Add(Choice("Verarbeitungsregion", edit.Ai.Region, ["Standard", "EU"], v => edit.Ai.Region = v));
        openai.Controls.Add(Field("Realtime-Modell", edit.Ai.Model, v => edit.Ai.Model = v.Trim()));
        openai.Controls.Add(Choice("Cloud-Stimme", edit.Ai.Voice, ["marin", "cedar", "coral", "sage", "alloy", "ash"], v => edit.Ai.Voice = v));
        // The numeric input is limited to 100..1000 and cast to int, so the setter always receives
        // a whole number in that range.
        openai.Controls.Add(Number("Maximale Antwort-Tokens", edit.Ai.MaxOutputTokens, 100, 1000, v => edit.Ai.MaxOutputTokens = (int)v));
        openai.Controls.Add(Number("Tagesbudget (USD, geschätzt)", edit.Ai.DailyBudgetUsd, 0.1M, 1000, v => edit.Ai.DailyBudgetUsd = v, 2));
        // Columns are bound by property name, and each tuple pairs a KnowledgeEntry property with
        // its German header; the grid edits edit.Knowledge directly.
        var grid = Grid(edit.Knowledge, ("Approved", "Freigegeben"), ("Keywords", "Stichwörter"), ("Answer", "Antwort / richtige Schreibweise"), ("Source", "Herkunft"));
        grid.Columns["Answer"]!.FillWeight = 300;
        // Source is read-only, so the grid cannot change the origin tag; entries added with the
        // button below start as "Manuell".
        grid.Columns["Source"]!.ReadOnly = true;
        Add(grid);
        // Loading suggestions adds an entry from repo.Settings.Knowledge only if no entry in
        // edit.Knowledge has the same Keywords and Answer, compared as exact case-sensitive
        // strings, so pressing it twice adds nothing new. Delete only acts when the current row is
        // bound to a KnowledgeEntry. Every branch ends with Navigate(page) so the grid shows the
        // changed list.
        Add(Actions(Button("Wissen hinzufügen", () => { edit.Knowledge.Add(new KnowledgeEntry { Source = "Manuell" }); Navigate(page); }, true), Button("Neue KI-Vorschläge laden", () => { foreach (var item in repo.Settings.Knowledge) if (!edit.Knowledge.Any(x => x.Keywords == item.Keywords && x.Answer == item.Answer)) edit.Knowledge.Add(item); Navigate(page); }), Button("Gewählten Eintrag löschen", () => { if (grid.CurrentRow?.DataBoundItem is KnowledgeEntry entry) { edit.Knowledge.Remove(entry); Navigate(page); } })));
        Note("Geeignet sind allgemeine Abläufe, Ortsbezeichnungen, Eingänge und Antworten. Keine Diagnosen, privaten Kundendaten oder Passwörter in das gemeinsame Wissen eintragen. Nur passende freigegebene Einträge werden pro Frage an die KI gesendet.");
    }
    private void Orders()
    {
        Title("Fahrtanfragen", "Entwürfe prüfen und an den ausgewählten Dispatch senden. Bei unklarer Übertragung zuerst direkt im Dispatch nachsehen. Eine erneute Übertragung ist bis zur Klärung gesperrt.");
        // The orders grid is kept in a field so the button lambdas below can read the selected
        // row; it is filled with repo.GetOrders(int.MaxValue), whereas History passes 500 to
        // GetCalls.
        ordersGrid = Grid(repo.GetOrders(int.MaxValue), ("Created", "Eingang"), ("Name", "Kunde"), ("PickupLocal", "Abholzeit"), ("Summary", "Fahrt"), ("State", "Status"), ("Result", "Rückmeldung"));
        ordersGrid.ReadOnly = true;
        ordersGrid.Columns["Summary"]!.FillWeight = 250;
        ordersGrid.Columns["Result"]!.FillWeight = 220;
        ordersGrid.Height = 410;
        Add(ordersGrid);
        Add(Actions(
            Button("Neue Fahrt", () => EditOrder(null), true),
            Button("Prüfen / bearbeiten", () => { if (ordersGrid.CurrentRow?.DataBoundItem is Order order) EditOrder(order); }),
            AsyncButton("An Dispatch senden", async () =>
            {
                // Without a selected order the send button does nothing.
                if (ordersGrid.CurrentRow?.DataBoundItem is not Order order) return;
                if (MessageBox.Show(this, order.Summary + "\n\nDiese bestätigte Fahrt jetzt an den ausgewählten Dispatch senden?", "Fahrt bestellen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Save runs before SubmitAsync, so the current edits are written before any
                // dispatch traffic. shutdown.Token ties the submission to the form's shutdown. If
                // SubmitAsync throws, the refresh after it is skipped.
                Save();
                await dispatch.SubmitAsync(order, shutdown.Token);
                Navigate("Aufträge");
            }),
            Button("Dispatch-Status manuell klären", () =>
            {
                // Manual reconciliation is offered only for orders in state Unklar; any other
                // state leaves the button inert.
                if (ordersGrid.CurrentRow?.DataBoundItem is not Order order || order.State != OrderState.Unklar) return;
                var choice = MessageBox.Show(this, "Prüfen Sie zuerst im Dispatch die Referenz:\n" + order.Id + "\n\nIst dieser Auftrag dort vorhanden?\nJa = als angenommen markieren.\nNein = nach Ihrer Prüfung wieder freigeben.\nAbbrechen = unverändert lassen.", "Abgleich mit Dispatch", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Closing the dialog also yields Cancel, so the order then stays in Unklar.
                if (choice == DialogResult.Cancel) return;
                // Answering "No" returns the order to Entwurf, which allows it to be sent again.
                // The dialog tells the operator to check the dispatch system first for that
                // reason.
                order.State = choice == DialogResult.Yes ? OrderState.Angenommen : OrderState.Entwurf;
                order.Result = choice == DialogResult.Yes ? "Vom Betreiber im Dispatch bestätigt." : "Vom Betreiber als nicht vorhanden geprüft; erneutes Senden freigegeben.";
                // The state and result change only in memory until SaveOrder stores them; the page
                // reload after it shows the stored state.
                repo.SaveOrder(order);
                Navigate("Aufträge");
            }),
            Button("Aktualisieren", () => Navigate("Aufträge"))));
    }
    private void EditOrder(Order? original)
    {
        // A null original fails this pattern because original?.State is then null, so "Neue Fahrt"
        // always passes. Only Entwurf-like states of an existing order reach the dialog.
        if (original?.State is OrderState.Senden or OrderState.Angenommen or OrderState.Unklar)
            throw new InvalidOperationException("Gesendete oder ungeklärte Aufträge können nicht als neue Übertragung bearbeitet werden. Änderungen bitte im Dispatch durchführen.");
        // A new order gets a pickup time of now in the configured time zone plus LeadMinutes, e.g.
        // 14:00 local with LeadMinutes 30 gives 14:30. An existing order is passed through
        // Json.Clone, and only the object from Clone goes into the dialog.
        var item = original is null ? new Order { PickupLocal = Rules.Local(DateTimeOffset.UtcNow, edit.TimeZone).AddMinutes(edit.Mpc.LeadMinutes) } : Json.Clone(original);
        using var dialog = new OrderDialog(item);
        // Only OK saves; any other dialog result leaves the repository untouched.
        if (dialog.ShowDialog(this) == DialogResult.OK) { repo.SaveOrder(item); Navigate("Aufträge"); }
    }
    private void History()
    {
        Title("Anrufverlauf", "Gesprächsstatus und geschätzter Realtime-Verbrauch. Aufnahmen werden nur bei aktivierter Funktion und Zustimmung gespeichert; Verwaltung unter E-Mail & Aufnahmen. Keine vollständigen Transkripte.");
        // The grid is stored in liveGrid, which RefreshLive reloads after the purge below.
        liveGrid = Grid(repo.GetCalls(500), ("Time", "Eingang"), ("Caller", "Anrufer"), ("Status", "Ergebnis"), ("Seconds", "Sekunden"), ("EstimatedUsd", "Realtime USD"));
        liveGrid.ReadOnly = true;
        liveGrid.Height = 480;
        Add(liveGrid);
        Add(Button("Abgelaufene Daten jetzt löschen", () => { Save(); repo.Purge(); RefreshLive(); }));
    }
/// <summary>
/// Checks both day and time window for a local moment; any unparsable start or end time makes the
/// result false.
/// </summary>
private bool InTelephonySchedule(DateTime local)
{
    // DayOfWeek runs from Sunday = 0, so this array must stay in Sunday-first order to map to the
    // German abbreviations.
    var today = new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" }[(int)local.DayOfWeek];
    // TelephonyScheduleDays is a comma list, trimmed, with empty parts dropped and case ignored,
    // so "mo, DI,,fr" matches Monday, Tuesday and Friday.
    if (!edit.TelephonyScheduleDays.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Contains(today, StringComparer.OrdinalIgnoreCase)) return false;
    if (!TimeOnly.TryParseExact(edit.TelephonyScheduleStart, "HH:mm", out var start) || !TimeOnly.TryParseExact(edit.TelephonyScheduleEnd, "HH:mm", out var end)) return false;
    var now = TimeOnly.FromDateTime(local);
    // The window is half-open, [start, end). If start is later than end it wraps midnight:
    // 22:00–06:00 includes 23:30 and 05:59 but not 06:00. The day test still uses the calendar day
    // of the moment itself. Equal start and end take the first branch and never match.
    return start <= end ? now >= start && now < end : now >= start || now < end;
}
/// <summary>
/// "Beim Programmstart" only starts, and only when startup is true and telephony is not running; it
/// never stops anything. "Zeitplan" both starts and stops to follow the window, and "Manuell" or
/// any other value does nothing.
/// </summary>
private async Task EvaluateTelephonyStartModeAsync(bool startup = false)
{
    var mode = string.IsNullOrWhiteSpace(edit.TelephonyStartMode) ? (edit.AutoConnect ? "Beim Programmstart" : "Manuell") : edit.TelephonyStartMode;
    if (mode == "Beim Programmstart" && startup && !running) await Run(Start);
    else if (mode == "Zeitplan")
    {
        var inside = InTelephonySchedule(Rules.Local(DateTimeOffset.UtcNow, edit.TimeZone));
        if (inside && !running) await Run(Start);
        else if (!inside && running) Stop();
    }
}
    private void Preferences()
    {
        Title("Einstellungen", "Bedienung, Grenzen und Kosten passend für Ihren Betrieb einstellen. Zugangsdaten und Aufträge werden an den aktuellen Windows-Benutzer gebunden verschlüsselt gespeichert.");
        var app = Group("Allgemein");
        app.Controls.Add(Field("Unternehmen", edit.Company, v => edit.Company = v));
        // The theme setter only records the choice and shows a status note; this code does not
        // re-theme the open form.
        app.Controls.Add(Choice("Darstellung", edit.Theme, ["Hell", "Dunkel"], v => { edit.Theme = v; status.Text = "Darstellung wird nach Neustart übernommen."; }));
        // Choosing a mode also sets AutoConnect to true only for "Beim Programmstart", so the
        // fallback used when TelephonyStartMode is blank gives the same mode.
        app.Controls.Add(Choice("Telefonie starten", string.IsNullOrWhiteSpace(edit.TelephonyStartMode) ? (edit.AutoConnect ? "Beim Programmstart" : "Manuell") : edit.TelephonyStartMode, ["Manuell", "Beim Programmstart", "Zeitplan"], v => { edit.TelephonyStartMode = v; edit.AutoConnect = v == "Beim Programmstart"; }));
        app.Controls.Add(Field("Zeitplan Tage", edit.TelephonyScheduleDays, v => edit.TelephonyScheduleDays = v));
        app.Controls.Add(Field("Zeitplan Start (HH:mm)", edit.TelephonyScheduleStart, v => edit.TelephonyScheduleStart = v));
        app.Controls.Add(Field("Zeitplan Ende (HH:mm)", edit.TelephonyScheduleEnd, v => edit.TelephonyScheduleEnd = v));
        app.Controls.Add(Check("Nach unerwartetem Programmfehler neu starten", edit.RestartAfterCrash, v => edit.RestartAfterCrash = v));
app.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted,
    Text = "Manuell = nur über den Startknopf. Beim Programmstart = nach App-/Windows-Start automatisch verbinden. Zeitplan = innerhalb der angegebenen Tage und Zeiten starten, außerhalb stoppen. Die Neustartoption greift bei unbehandelten Programmfehlern." });
        app.Controls.Add(Check("Windows-Benachrichtigungen im Infobereich anzeigen", edit.ShowTrayNotifications, v => edit.ShowTrayNotifications = v));
        app.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted, Text = "Aus = keine Balloon-/Taskleisten-Hinweise von FL AnrufPilot. Die CTI-Signalisierung und Telefonie funktionieren trotzdem weiter." });
        app.Controls.Add(Check("Im Infobereich starten", edit.StartMinimized, v => edit.StartMinimized = v));
        app.Controls.Add(Actions(Button("Windows-Autostart aktivieren", () => Autostart(true)), Button("Windows-Autostart entfernen", () => Autostart(false))));
        app.Controls.Add(Number("Gesprächslimit (Sekunden)", edit.MaxCallSeconds, 30, 1800, v => edit.MaxCallSeconds = (int)v));
        app.Controls.Add(Number("Aufbewahrung (Tage)", edit.RetentionDays, 1, 365, v => edit.RetentionDays = (int)v));
        app.Controls.Add(Field("Zeitzone", edit.TimeZone, v => edit.TimeZone = v));
        var phone = Group("Telefonie – erweitert");
        // The SIP port is limited to 1024..65535 and concurrent calls to 1..8, both cast to int
        // before storing.
        phone.Controls.Add(Field("Lokale IPv4-Adresse", edit.Sip.BindAddress, v => edit.Sip.BindAddress = v)); phone.Controls.Add(Number("Lokaler SIP-Port (UDP)", edit.Sip.LocalPort, 1024, 65535, v => edit.Sip.LocalPort = (int)v)); phone.Controls.Add(Number("Gleichzeitige Anrufe", edit.Sip.MaxConcurrentCalls, 1, 8, v => edit.Sip.MaxConcurrentCalls = (int)v));
        // This grid edits edit.Navigation in place; its row order is the order the two buttons
        // below change.
        var appearance = Grid(edit.Navigation, ("Label", "Menübezeichnung"), ("Visible", "Sichtbar"));
        appearance.Height = 300; Add(appearance);
        Add(Actions(
            Button("Menüeintrag nach oben", () => MoveNavigation(appearance, -1)),
            Button("Menüeintrag nach unten", () => MoveNavigation(appearance, 1))));
        var cost = Group("Kostenanzeige · USD pro 1 Mio. Tokens");
        cost.Controls.Add(Number("Audio eingehend", edit.Ai.AudioInputPerMillion, 0, 1000, v => edit.Ai.AudioInputPerMillion = v, 2));
        cost.Controls.Add(Number("Audio ausgehend", edit.Ai.AudioOutputPerMillion, 0, 1000, v => edit.Ai.AudioOutputPerMillion = v, 2));
        cost.Controls.Add(Number("Text eingehend", edit.Ai.TextInputPerMillion, 0, 1000, v => edit.Ai.TextInputPerMillion = v, 2));
        cost.Controls.Add(Number("Text ausgehend", edit.Ai.TextOutputPerMillion, 0, 1000, v => edit.Ai.TextOutputPerMillion = v, 2));
        cost.Controls.Add(new Label { Text = "Schätzung mit Ihren Tarifen; Cache-Rabatte werden konservativ nicht abgezogen. Zusätzliche Ansagenerzeugung, Telefonkosten und regionale Zuschläge sind nicht enthalten. Das lokale Budget kann durch bereits laufende Antworten überschritten werden; zusätzlich Anbieterlimits einstellen.", AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = muted });
        // UseShellExecute lets the Windows shell open the data directory, which Process.Start
        // cannot do for a folder path without it.
        Add(Actions(Button("Einrichtungshilfe", Help), Button("Datenordner öffnen", () => Process.Start(new ProcessStartInfo(Program.DataDirectory) { UseShellExecute = true })), Button("Gesichert beenden", Exit)));
    }
    /// <summary>
    /// Moves the selected navigation item one place by removing it and inserting it at index +
    /// delta. With five items, index 2 and delta 1, removal leaves four and insertion at 3 puts it
    /// fourth. A move past either end, e.g. index 0 with delta -1, returns without change.
    /// </summary>
    private void MoveNavigation(DataGridView grid, int delta)
    {
        if (grid.CurrentRow?.DataBoundItem is not NavigationItem item) return;
        var index = edit.Navigation.IndexOf(item);
        var target = index + delta;
        if (target < 0 || target >= edit.Navigation.Count) return;
        edit.Navigation.RemoveAt(index);
        edit.Navigation.Insert(target, item);
        Navigate(page);
    }
    private void Autostart(bool enabled)
    {
        // CreateSubKey opens the per-user Run key, creating it when absent, so no administrator
        // rights are needed.
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The executable path is wrapped in quotes so a path containing spaces is read as one
        // command.
        if (enabled) run.SetValue("FL AnrufPilot", "\"" + Application.ExecutablePath + "\"");
        else run.DeleteValue("FL AnrufPilot", false);
        status.Text = enabled ? "Windows-Autostart aktiviert" : "Windows-Autostart entfernt";
    }
    private void Help() => MessageBox.Show(this,
        "1. ZIP vollständig entpacken, Installieren.cmd starten.\n" +
        "2. Unter Einrichtung das passende Profil wählen: FRITZ!Box direkt, Auerswald hinter FRITZ!Box oder Allgemein SIP. Dort die Anleitung für dieses Profil öffnen.\n" +
        "3. Im Router oder in der Anlage eine SIP-Nebenstelle anlegen und Rufnummern zuweisen. Zugang in der App eintragen. SIP über LAN/WLAN benötigt keinen Telefonanlagentreiber. TAPI ist optional.\n" +
        "4. Für reine Ansagen eine WAV-Datei importieren oder unter Stimmen & Lokal den lokalen Sprachdienst installieren. Ansagen werden vor Gesprächsbeginn vorbereitet. Eine echte eigene Sprachaufnahme verursacht keine KI-Kosten.\n" +
        "5. Weiterleitung als REFER oder Brücke auswählen. Bei Brücke bleibt der PC verbunden; eine weitere Verbindung und gegebenenfalls externe Telefonkosten entstehen.\n" +
        "6. Im Router oder in der Anlage Besetzt- und Offline-Ziele setzen. Windows-Firewall für die App im privaten Netz zulassen. Kein Portforwarding ins Internet einrichten.\n" +
        "7. Ablauf lokal prüfen und danach von extern Ton in beide Richtungen, Tastenauswahl und Handy-Weiterleitung testen.\n" +
        "8. Optionale KI- und Dispatch-Module unter Lizenz & Module freischalten. MPC-Zugang aus easyPreis übernehmen oder einen passenden Dispatch-Adapter einrichten. Testfahrten mit dem Betreiber vereinbaren.\n\n" +
        "Die App benötigt einen eingeschalteten, angemeldeten Windows-PC. Das Gesprächslimit gilt auch für Brückengespräche. SIP/UDP, G.711 A-law/µ-law und RTP-Tastentöne werden unterstützt. Reine Analog-/ISDN-Anschlüsse benötigen ein SIP-Gateway. TAPI und die FRITZ!Box-Anrufliste allein transportieren keinen Gesprächston.\n\n" +
        "Lokale Sprache verursacht keine Sprach-API-Gebühren; Hardware, Strom, Telefonanschluss und optionale Lizenzen bleiben zu berücksichtigen. Für flüssige lokale KI-Gespräche muss die Hörprobe auf Ihrem PC geprüft werden. OpenAI ist optional und kostenpflichtig.\n\nKI-Gespräche werden als KI gekennzeichnet. Neue Wissensvorschläge werden erst nach Ihrer Freigabe genutzt. Ungeklärte Aufträge bleiben bis zum manuellen Abgleich erhalten.\n\nWindows-Build ohne Authenticode-Zertifikat.",
        "FL AnrufPilot · Einrichtungshilfe");
    /// <summary>
    /// Runs the configured call flow against a simulated call for at most 180 seconds, reporting
    /// each step in the status bar.
    /// </summary>
    private async Task Simulate()
    {
        // Pending grid edits are committed first, so validation sees what the user typed; any
        // validation errors are joined one per line into a single exception.
        CommitGrids();
        var errors = Rules.Validate(edit);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join("\n", errors));
        // The linked source cancels either on form shutdown or after 180 seconds, whichever comes
        // first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(180));
        // The Simulation receives a Json.Clone of edit, while FlowRunner receives edit itself.
        // Status callbacks go through Ui so they update the label from the UI thread.
        var call = new Simulation(this, speech, Json.Clone(edit));
        await FlowRunner.RunAsync(edit, call, s => Ui(() => status.Text = "Lokaler Test: " + s), timeout.Token);
        // Reached only when RunAsync returns normally; an exception leaves the last step text in
        // the status bar.
        status.Text = "Lokaler Test beendet";
    }
}
