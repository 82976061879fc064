/*
 * Applies CTI setting changes live to the running server and TAPI monitoring, while writes to the
 * repository are debounced through a single 450 ms timer. FlushPendingCtiSettings writes a pending
 * change at once. The two dialogs edit each line's AllowedClients from either side, where an empty
 * value means all clients. Both end in ApplyLiveCtiSettings so connected clients get the new
 * assignment.
 */
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// Die CTI-Zentrale speichert geänderte Einstellungen gebündelt nach kurzer Ruhezeit
/// und überträgt sie sofort an Server und TAPI-Überwachung.
/// </summary>
internal sealed partial class MainForm
{
    private void ScheduleCtiSettingsPersist()
    {
        // The timer is created lazily, and the hooked flag ensures the Tick handler is attached
        // only once.
        ctiSettingsPersistTimer ??= new System.Windows.Forms.Timer { Interval = 450 };
        if (!ctiSettingsPersistHooked)
        {
            ctiSettingsPersistHooked = true;
            ctiSettingsPersistTimer.Tick += (_, _) =>
            {
                // Stopping inside Tick makes each burst of edits produce exactly one save. Save
                // errors are logged, not thrown.
                ctiSettingsPersistTimer.Stop();
                try { repo.SetSettings(edit); }
                catch (Exception ex) { CtiLog("CTI-Einstellungen konnten nicht gespeichert werden: " + ex.Message); }
            };
        }
        // Restarting the countdown debounces edits. Changes at 0, 200 and 400 ms give one save at
        // about 850 ms.
        ctiSettingsPersistTimer.Stop();
        ctiSettingsPersistTimer.Start();
    }

    /// <summary>
    /// An enabled timer means a save is still pending; it is written synchronously and save errors
    /// propagate to the caller. With nothing pending, nothing is written.
    /// </summary>
    private void FlushPendingCtiSettings()
    {
        if (ctiSettingsPersistTimer is { Enabled: true })
        {
            ctiSettingsPersistTimer.Stop();
            repo.SetSettings(edit);
        }
    }

    private void ApplyLiveCtiSettings()
    {
        // Kein synchroner Schreibzugriff pro Tastendruck oder Listenwechsel.
        ScheduleCtiSettingsPersist();
        // Null-conditional calls let settings be edited and persisted while the server is not
        // running.
        integratedCtiServer?.UpdateSettings(edit.CtiServer);
        integratedCtiServer?.SetSeparateConnectedStatePerClient(edit.CtiMaintenance.SeparateConnectedStatePerClient);
        if (integratedCtiTapi != null)
        {
            TryApplyTapiWatchdogSettings();
            // Desired set: device IDs of enabled TAPI lines, with negative IDs excluded, matching
            // the watchdog's rule.
            var desired = edit.CtiServer.Lines.Where(x => x.Enabled && x.Source.Equals("TAPI", StringComparison.OrdinalIgnoreCase))
                                             .Select(x => x.DeviceId).Where(x => x >= 0).ToHashSet();
            // Monitoring restarts only when the set actually changes. The stored set is updated
            // first, so a repeated edit with the same devices does nothing.
            if (!desired.SetEquals(integratedCtiMonitoredDevices))
            {
                integratedCtiMonitoredDevices.Clear();
                foreach (var x in desired) integratedCtiMonitoredDevices.Add(x);
                try
                {
                    // The returned task is not awaited: the catch sees exceptions thrown before the first
                    // await, a later failure is logged and forgets the set, so the next edit starts again.
                    integratedCtiTapi.StartAsync(desired).ContinueWith(t => Ui(() => { integratedCtiMonitoredDevices.Clear(); CtiLog("TAPI-Überwachung konnte nicht aktualisiert werden: " + t.Exception!.GetBaseException().Message); }), TaskContinuationOptions.OnlyOnFaulted);
                    CtiLog("TAPI-Überwachung wird aktualisiert: " + (desired.Count == 0 ? "keine aktive TAPI-Leitung" : string.Join(", ", desired.OrderBy(x => x))));
                }
                catch (Exception ex) { CtiLog("TAPI-Überwachung konnte nicht aktualisiert werden: " + ex.Message); }
            }
        }
    }

    private void SelectClientsForLine(CtiLineRule line)
    {
        // With no enabled client the dialog would show an empty list, so the error is raised before it
        // opens.
        if (!edit.CtiServer.Clients.Any(x => x.Enabled)) throw new InvalidOperationException("Zuerst unter Arbeitsplätze mindestens einen aktiven Client anlegen.");
        using var dlg = new Form();
        dlg.Text = "Arbeitsplätze für " + line.Name;
        dlg.Size = new System.Drawing.Size(900, 650); dlg.MinimumSize = new System.Drawing.Size(760, 520); dlg.StartPosition = FormStartPosition.CenterParent; dlg.Font = Font;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), RowCount = 3 };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dlg.Controls.Add(root);
        root.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(820, 0), Text = "Nur angehakte Arbeitsplätze erhalten diese Leitung. Wenn alle ausgewählt sind, bleibt die Freigabe automatisch für alle aktiv. Die Zuordnung gilt sofort auch für bereits verbundene Clients." });
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, Font = new System.Drawing.Font(Font.FontFamily, 10.5F) };
        // Names may be separated by comma or semicolon and compare case-insensitively.
        var allowed = line.AllowedClients.Split(new[] { ',', ';' }).Select(x => x.Trim()).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty list means all clients, so every box starts checked.
        bool fallbackMode = allowed.Count == 0;
        foreach (var c in edit.CtiServer.Clients.Where(x => x.Enabled)) { int index = list.Items.Add(c.Name); list.SetItemChecked(index, fallbackMode || allowed.Contains(c.Name)); }
        root.Controls.Add(list);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        buttons.Controls.Add(new Button { Text = "Übernehmen", AutoSize = true, DialogResult = DialogResult.OK });
        buttons.Controls.Add(new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel });
        root.Controls.Add(buttons);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var checkedClients = list.CheckedItems.Cast<object>().Select(x => x.ToString() ?? "").Where(x => x.Length > 0).ToList();
        // Zero checked is rejected because storing "" would mean all clients.
        if (checkedClients.Count == 0) throw new InvalidOperationException("Mindestens einen Arbeitsplatz auswählen.");
        // With three enabled clients all checked, the value becomes "" and stays open to all.
        // Otherwise the checked names are joined with "; ".
        line.AllowedClients = checkedClients.Count == list.Items.Count ? "" : string.Join("; ", checkedClients);
        ApplyLiveCtiSettings();
    }

    private void SelectLinesForClient(CtiClientAccount client)
    {
        // Lines are listed by source, then device ID, then name.
        var lines = edit.CtiServer.Lines.Where(x => x.Enabled).OrderBy(x => x.Source).ThenBy(x => x.DeviceId).ThenBy(x => x.Name).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Keine aktive Leitung vorhanden. Unter 'Welche Leitungen ...' zuerst mindestens eine Leitung bei 'An' aktivieren.");
        // Enabled client names are used to expand an empty AllowedClients into an explicit set and
        // to detect when a set covers everyone.
        var clients = edit.CtiServer.Clients.Where(x => x.Enabled).Select(x => x.Name).ToList();
        using var dlg = new Form();
        dlg.Text = "Leitungen für Arbeitsplatz · " + client.Name;
        dlg.Size = new System.Drawing.Size(980, 690); dlg.MinimumSize = new System.Drawing.Size(820, 560); dlg.StartPosition = FormStartPosition.CenterParent; dlg.Font = Font;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), RowCount = 3 };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dlg.Controls.Add(root);
        root.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(900, 0), Text = "Hake genau die Leitungen an, deren Anrufsignalisierung dieser Arbeitsplatz erhalten soll. Quelle, Device-ID und LineKey stehen direkt in der Liste. Änderungen werden sofort an einen verbundenen Client übertragen." });
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, Font = new System.Drawing.Font(Font.FontFamily, 10.5F) };
        foreach (var line in lines)
        {
            var item = new ClientLineChoice(line, $"{line.Name}   |   {line.Source}   |   Device-ID {line.DeviceId}   |   {CtiHubServer.LineKeyOf(line)}");
            var index = list.Items.Add(item);
            list.SetItemChecked(index, line.Allows(client.Name));
        }
        root.Controls.Add(list);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        buttons.Controls.Add(new Button { Text = "Übernehmen", AutoSize = true, DialogResult = DialogResult.OK });
        buttons.Controls.Add(new Button { Text = "Abbrechen", AutoSize = true, DialogResult = DialogResult.Cancel });
        root.Controls.Add(buttons);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var checkedLines = list.CheckedItems.Cast<ClientLineChoice>().Select(x => x.Line).ToHashSet();
        // Changes are collected first and applied only after every line passes, so a rejected line
        // leaves all lines unchanged.
        var updates = new List<(CtiLineRule Line, string AllowedClients)>();
        foreach (var line in lines)
        {
            var set = line.AllowedClients.Split(new[] { ',', ';' }).Select(x => x.Trim()).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An empty value means all clients, so it is expanded before this client is added or
            // removed.
            if (set.Count == 0) set = clients.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (checkedLines.Contains(line)) set.Add(client.Name); else set.Remove(client.Name);
            // An empty set would be stored as "" and read as "all clients", so it is rejected before any line changes.
            if (set.Count == 0) throw new InvalidOperationException($"Leitung '{line.Name}' hätte keinen Arbeitsplatz mehr. Mindestens ein Arbeitsplatz muss je Leitung ausgewählt bleiben.");
            // With clients A and B, the set {A, B} collapses to "" and {B} becomes "B". Names are
            // sorted case-insensitively.
            updates.Add((line, set.Count == clients.Count && clients.All(set.Contains) ? "" : string.Join("; ", set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))));
        }
        foreach (var (line, allowedClients) in updates) line.AllowedClients = allowedClients;
        ApplyLiveCtiSettings();
    }

}
