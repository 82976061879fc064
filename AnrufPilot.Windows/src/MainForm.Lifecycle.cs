/*
 * Manages the main window's telephony lifecycle: saving edited settings, starting and stopping
 * telephony, shutting the app down, and refreshing the live views. Start calls Save and validates,
 * may start the local runtime, pre-renders the needed announcements through speech, then hands
 * TAPI to the CTI server or starts it itself before starting phones. Stop and Exit tear these
 * pieces down again. The shared fields busy, running, closing and shutdown coordinate the steps,
 * and telephony callbacks reach the controls only through Ui.
 */
using System.ComponentModel;
using System.Drawing;
using System.Media;
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

internal sealed partial class MainForm : Form
{
    private void Save()
    {
        // Grid edits are committed first so the checks below see the values the user typed.
        CommitGrids();
        // The result is discarded; the call only tests whether edit.TimeZone can be resolved, and
        // any exception becomes a readable German message.
        try { Rules.Local(DateTimeOffset.UtcNow, edit.TimeZone); }
        catch { throw new InvalidOperationException("Zeitzone ist ungültig. Zum Beispiel Europe/Berlin verwenden."); }

        if (running)
        {
            var current = repo.Settings;
            // The core sections are compared by their JSON form, so any differing serialized
            // property counts as a change, even one inside a nested list.
            var changedCore = JsonSerializer.Serialize(current.Sip) != JsonSerializer.Serialize(edit.Sip)
                || JsonSerializer.Serialize(current.FritzMonitor) != JsonSerializer.Serialize(edit.FritzMonitor)
                || JsonSerializer.Serialize(current.AdditionalConnections) != JsonSerializer.Serialize(edit.AdditionalConnections)
                || current.PrimaryConnectionName != edit.PrimaryConnectionName
                || JsonSerializer.Serialize(current.Tapi) != JsonSerializer.Serialize(edit.Tapi);
            if (changedCore)
            {
                throw new InvalidOperationException("Für Änderungen an Telefonanlagen, SIP, FRITZ!Box-Live-Monitor oder TAPI bitte zuerst die Telefonie stoppen, speichern und neu starten.");
            }
            // Validation runs here only while telephony is running; when stopped, settings are
            // stored unchecked and Start validates them after calling Save.
            var problems = Rules.Validate(edit);
            if (problems.Count > 0) throw new InvalidOperationException(string.Join("\n", problems));
        }
        repo.SetSettings(edit);
    }
    /// <summary>
    /// Wraps async UI actions so failures show a dialog instead of escaping; cancellations are
    /// silent only once shutdown has been cancelled, otherwise they are shown like any other error.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
            // Expected on close/confirmation cancel; avoid showing a modal startup error
            // during WinForms teardown.
        }
        catch (Exception ex) { Error(ex); }
    }
    /// <summary>
    /// Every error is shown with only its message, using the Information icon.
    /// </summary>
    private void Error(Exception ex) => MessageBox.Show(this, ex.Message, "FL AnrufPilot", MessageBoxButtons.OK, MessageBoxIcon.Information);
    private void Ui(Action action)
    {
        // Older TAPI/telephony callbacks can still be in-flight briefly after
        // Dispose. BeginInvoke on a disposed form throws ObjectDisposedException and
        // can take down FLAnrufPilot. Treat those late callbacks as harmless.
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try
        {
            // From a background thread the action is queued and runs later on the UI thread; on
            // the UI thread it runs at once.
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }
        catch (ObjectDisposedException)
        {
            // The form disappeared between the check and marshalling; no UI update needed.
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("disposed", StringComparison.OrdinalIgnoreCase))
        {
            // Same race via a different runtime wrapper; no visible UI remains to update.
        }
    }
    private async Task Start()
    {
        // busy plus the disabled connect button keep a second click from starting telephony twice
        // while the awaits below are pending.
        if (busy) return;
        busy = true; connect.Enabled = false;
        try
        {
            Save();
            var problems = Rules.Validate(edit);
            if (problems.Count > 0) throw new InvalidOperationException(string.Join("\n", problems));
            // Only nodes that Rules.Reachable returns are considered, so unreachable KI or
            // announcement nodes neither trigger the local runtime nor get pre-rendered.
            var active = Rules.Reachable(edit);
            bool liveNeeded = edit.Nodes.Any(n => active.Contains(n.Id) && n.Action == NodeAction.KI);
            var announcementIds = edit.Nodes.Where(n => active.Contains(n.Id) && (n.Action == NodeAction.Ansage || n.Action == NodeAction.Menü)).Select(n => n.AnnouncementId).ToHashSet();
            // The local runtime is needed when local speech output must synthesize something
            // (recording consent, a reachable KI node, or a reachable announcement without a WAV
            // file), or when a KI node uses the local conversation engine; it is started only if
            // AutoStart is set.
            if (((edit.Recording.Enabled || liveNeeded || edit.Announcements.Any(a => announcementIds.Contains(a.Id) && string.IsNullOrWhiteSpace(a.WavFile))) && edit.Ai.AnnouncementEngine == "Lokal")
                || (liveNeeded && edit.Ai.ConversationEngine == "Lokal"))
            {
                if (edit.Local.AutoStart) localRuntime.Start(edit.Local);
            }
            status.Text = "Ansagen werden vorbereitet …";
            // Each reachable Ansage or Menü announcement is rendered in turn before calls are
            // accepted, and closing the window cancels this through the shutdown token.
            foreach (var ann in edit.Announcements.Where(a => announcementIds.Contains(a.Id)))
                await speech.GetPcmuAsync(ann, edit, shutdown.Token);
            // Same condition as liveNeeded; the test prompt is skipped for a remote conversation
            // engine without an API key.
            if (edit.Nodes.Any(n => active.Contains(n.Id) && n.Action == NodeAction.KI))
            {
                // Validate the realtime voice path before taking calls. This catches
                // mismatched text/realtime voices while prompts are being prepared.
                if (edit.Ai.ConversationEngine == "Lokal" || !string.IsNullOrWhiteSpace(edit.Ai.ApiKey))
                    await speech.GetPcmuAsync(new Announcement { Id = "ki-hinweis", Text = "Hier spricht der KI-Telefonassistent von " + edit.Company + ". Wie kann ich Ihnen helfen?" }, edit, shutdown.Token);
            }
            // The consent prompt is rendered up front so it is ready when a recorded call begins.
            if (edit.Recording.Enabled)
                await speech.GetPcmuAsync(new Announcement { Id = "recording-consent", Text = RecordingConsent.Text(edit) }, edit, shutdown.Token);
            if (edit.CtiServer.Enabled)
            {
                // The central CTI server deliberately drives the LAN-side TAPI server.
                // Do not also connect this workstation's client, otherwise only one
                // client may receive ownership and the agents receive no call events.
                tapiStatus.Text = "Anlagen-TAPI wird zentral über CTI-Zentrale verwaltet";
            }
            else if (edit.Tapi.Enabled) try { tapi.Start(edit.Tapi, ready: false); } catch (Exception) { tapiStatus.Text = "Legacy-TAPI nicht verfügbar – bitte CTI-Zentrale verwenden."; }
            else tapiStatus.Text = "SIP-Betrieb · zentrale TAPI bei Bedarf unter CTI-Zentrale aktivieren";
            // Phones start after TAPI, and the integrated CTI server only after phones.
            await phones.StartAsync(shutdown.Token);
            if (edit.CtiServer.Enabled) await StartIntegratedCtiAsync();
            // running becomes true only after every step succeeded, which is what makes Save
            // refuse core changes from then on.
            running = true; connect.Text = "Telefonie stoppen";
        }
        catch
        {
            // On any failure both phones and TAPI are disposed and the exception is rethrown for
            // Run to display; running stays false.
            phones.Dispose();
            tapi.Dispose();
            throw;
        }
        finally
        {
            busy = false;
            connect.Enabled = true;
        }
    }
    private void Stop()
    {
        // The integrated CTI server and its TAPI are not touched here, so the status texts report
        // whether they keep running on their own.
        phones.Dispose(); tapi.Dispose(); running = false; connect.Text = "Telefonie starten"; status.Text = integratedCtiServer != null ? "KI-/SIP-Telefonie gestoppt · CTI-Zentrale läuft weiter" : "Telefonie gestoppt";
        tapiStatus.Text = integratedCtiTapi != null ? "CTI-Anlagen-TAPI aktiv · Rufsignalisierung läuft unabhängig von KI/SIP" : "TAPI gestoppt";
        // The Windows API call is made only on the NT platform.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetThreadExecutionState(0x80000000);
    }
    private void Exit() {
        // With active assistant calls the user must confirm; any answer but Yes leaves the app
        // running.
        if (phones.ActiveCalls > 0 && MessageBox.Show(this, "Es laufen Gespräche. Wirklich beenden?", "FL AnrufPilot", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Pending CTI settings are flushed before cancellation so they are not lost in teardown.
        FlushPendingCtiSettings();
        // shutdown is cancelled before stopping, so cancellations raised in pending Run actions
        // are swallowed instead of opening dialogs.
        closing = true; shutdown.Cancel();
        StopIntegratedCti(); Stop();
        tray.Visible = false; tray.Dispose(); player?.Dispose(); refresh.Stop(); licenseTimer.Stop(); telephonyScheduleTimer.Stop(); ctiMaintenanceTimer.Stop(); localRuntime.Dispose(); Close();
    }
    private void ShowWindow() => ActivateFromExternal();
    /// <summary>
    /// Restores a hidden or minimized window and brings it to the front; a disposed form is
    /// ignored.
    /// </summary>
    internal void ActivateFromExternal()
    {
        if (IsDisposed) return;
        if (!Visible) Show();
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
    }
    /// <summary>
    /// Events are dispatched on their type string; unknown types change nothing, and a missing
    /// expected property makes GetProperty throw inside the UI action.
    /// </summary>
    private void TapiEvent(JsonElement r) => Ui(() =>
    {
        var type = r.GetProperty("type").GetString();
        if (type == "devices")
        {
            // The id is written as raw JSON text and the name as a string; an empty item list
            // yields an empty string and the fallback text.
            var devices = string.Join(" | ", r.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id") + ": " + x.GetProperty("name").GetString()));
            tapiStatus.Text = devices.Length > 0 ? "TAPI-Leitungen: " + devices : "Keine TAPI-Leitungen gefunden. Für SIP nicht erforderlich; unter CTI-Zentrale den originalen Anlagentreiber automatisch prüfen.";
        }
        else if (type == "call" && r.GetProperty("state").GetUInt32() == 2) tapiStatus.Text = "TAPI: Anruf von " + r.GetProperty("caller").GetString();
        else if (type == "error") tapiStatus.Text = r.GetProperty("message").GetString();
        else if (type == "monitoring") tapiStatus.Text = "TAPI-Leitung " + r.GetProperty("device") + " aktiv · " + (r.GetProperty("redirect").GetBoolean() ? "Übergabe zur SIP-Nebenstelle" : "Signalisierung");
        else if (type == "redirect_error") tapiStatus.Text = "TAPI-Übergabe nicht unterstützt oder fehlgeschlagen. Rufverteilung in Auerswald einrichten.";
    });
    /// <summary>
    /// Builds the dashboard page and stores summary and liveGrid in fields that RefreshLive later
    /// updates.
    /// </summary>
    private void Dashboard()
    {
        Title("Ihre Telefonzentrale", "Anrufe, Ansagen und Weiterleitungen im Überblick.");
        var group = Group("Heute");
        summary = new Label { AutoSize = true, Font = new Font("Segoe UI", 10F), MaximumSize = new Size(950, 0) };
        group.Controls.Add(summary);
        group.Controls.Add(Actions(Button("Live-Monitor", () => Navigate("Live-Monitor"), true), Button("Verbindung prüfen", ShowConnectionDiagnostics, false), Button("Anschluss-Assistent", () => Navigate("Anschluss-Assistent"), false), Button("Einrichtung öffnen", () => Navigate("Einrichtung"), false), Button("Ablauf bearbeiten", () => Navigate("Abläufe"), false), AsyncButton("Ablauf simulieren", Simulate, false)));
        Note("Für die Ersteinrichtung den Anschluss-Assistenten öffnen. Telefonie und Ausfallziel anschließend mit einem echten Anruf prüfen.");
        liveGrid = Grid(repo.GetCalls(40), ("Time", "Zeit"), ("Caller", "Anrufer"), ("Status", "Status"), ("Seconds", "Sekunden"));
        liveGrid.ReadOnly = true; Add(liveGrid);
        // Hangs up the call of the selected row; with no row selected the click does nothing.
        Add(Button("Gewähltes Gespräch beenden", () => { if (liveGrid?.CurrentRow?.DataBoundItem is CallRecord rec) phones.Hangup(rec.Id); }, false));
    }
    /// <summary>
    /// Each block checks for null or disposal because the controls exist only while their page is
    /// built.
    /// </summary>
    private void RefreshLive()
    {
        if (summary is not null)
        {
            var settings = repo.Settings;
            var dashboard = repo.GetDashboardSnapshot(settings.TimeZone);
            summary.Text = $"{dashboard.CallsToday} Anrufe    ·    {phones.ObservedActiveCalls} live / {phones.ActiveCalls} Assistent    ·    {dashboard.OpenDraftOrders} offene Anfragen\nRealtime-Schätzung heute: {dashboard.SpendToday:0.000} USD    ·    Freigegebenes Wissen: {settings.Knowledge.Count(IsApprovedKnowledge)} Einträge";
        }
        if (liveGrid is not null && !liveGrid.IsDisposed)
        {
            // The selected call id is remembered because replacing the DataSource resets the
            // selection.
            var selectedId = (liveGrid.CurrentRow?.DataBoundItem as CallRecord)?.Id;
            // The Verlauf page shows up to 500 calls, every other page 40.
            liveGrid.DataSource = new BindingList<CallRecord>(repo.GetCalls(page == "Verlauf" ? 500 : 40));
            if (selectedId is not null)
            {
                foreach (DataGridViewRow row in liveGrid.Rows)
                {
                    if (row.DataBoundItem is CallRecord record && record.Id == selectedId)
                    {
                        row.Selected = true;
                        // "Gewähltes Gespräch beenden" ends the current row, which the new DataSource moved to the top.
                        liveGrid.CurrentCell = row.Cells[0];
                        break;
                    }
                }
            }
        }
        if (monitorSummary is not null && !monitorSummary.IsDisposed)
        {
            // The connection list is read once so both counts come from the same snapshot.
            var snapshots = phones.Connections;
            monitorSummary.Text = $"{snapshots.Count} Anlage(n)    ·    {snapshots.Count(IsSipReady)} SIP bereit    ·    {snapshots.Count(IsMonitorReady)} Live-Monitor verbunden    ·    {phones.ObservedActiveCalls} aktive Signalisierung(en)";
        }
        // The grids get a new BindingList on every refresh.
        if (connectionGrid is not null && !connectionGrid.IsDisposed) connectionGrid.DataSource = new BindingList<TelephonyConnectionSnapshot>(phones.Connections.ToList());
        if (monitorGrid is not null && !monitorGrid.IsDisposed) monitorGrid.DataSource = new BindingList<LiveCallView>(phones.LiveCalls.ToList());
    }
}
