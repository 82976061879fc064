using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

internal sealed partial class MainForm : Form
{
    private sealed partial class CheckScope
    {
        internal async Task RunChecksAsync()
        {
            // Runs before any check reads owner.edit, so every rule below sees whatever
            // CommitGrids writes into it. The result box shows a progress text while the awaited
            // probes run; the collected lines replace it only at the end.
            owner.CommitGrids();
            result.Text = "Prüfung läuft …";
            List<string> lines = new List<string>();
            // Each problem from the flow validation becomes its own error line, so the count of
            // error lines matches the count of problems.
            foreach (string problem in Rules.Validate(owner.edit))
            {
                lines.Add("FEHLER · Ablauf: " + problem);
            }
            // The combined OK line appears when a second Validate call reports zero problems.
            if (Rules.Validate(owner.edit).Count == 0)
            {
                lines.Add("OK · Zeitregeln, Fragen/Befehle und Ablaufverknüpfungen gültig.");
            }
            lines.Add(owner.edit.Assistant.Enabled ? "OK · KI-Gesprächssteuerung ist eingeschaltet." : "FEHLER · KI-Gesprächssteuerung ist ausgeschaltet.");
            // StartNode is compared exactly and case-sensitively with "ki"; any other node,
            // including an empty one, gives only a hint that names the node, not an error.
            lines.Add((owner.edit.StartNode == "ki") ? "OK · Direkte SIP-Anrufe, die bereits am AnrufPilot ankommen, starten beim KI-Assistenten." : ("HINWEIS · Direkter SIP-Ablauf startet bei '" + owner.edit.StartNode + "'. CTI/TAPI-Leitungen werden unabhängig davon unter CTI-Zentrale gesteuert."));
            // This is OK when at least one question satisfies IsRequiredQuestion; otherwise it is
            // only a hint, because the assistant can still talk freely.
            lines.Add(owner.edit.Assistant.Questions.Any(IsRequiredQuestion) ? "OK · Mindestens ein Pflichtfeld ist für Gespräche definiert." : "HINWEIS · Keine aktive Pflichtfrage definiert; die KI kann trotzdem frei sprechen.");
            // The engine name is compared case-insensitively, so "openai" also matches; any other
            // value, including empty, falls through to the local-service check.
            if (owner.edit.Ai.ConversationEngine.Equals("OpenAI", StringComparison.OrdinalIgnoreCase))
            {
                // The key is judged by length alone: more than 20 characters counts as present,
                // for example a 21-character key passes and a 20-character one fails. The key text
                // itself never goes into the output.
                lines.Add((owner.edit.Ai.ApiKey.Length > 20) ? "OK · OpenAI-Realtime-Zugang ist hinterlegt (Schlüssel wird hier nicht angezeigt)." : "FEHLER · OpenAI ist als Gesprächsengine gewählt, aber kein API-Schlüssel ist hinterlegt.");
            }
            else
            {
                // The local service counts as set up once its access token has at least 32
                // characters; the service itself is not contacted here.
                lines.Add((owner.edit.Local.AccessToken.Length >= 32) ? "OK · Lokaler Sprachdienst ist konfiguriert; Dienst/Modelle zusätzlich unter Stimmen & Lokal testen." : "FEHLER · Lokaler Sprachdienst ist noch nicht vollständig eingerichtet.");
            }
            // A coreclr.dll beside the program is taken as a bundled runtime; its absence is only
            // a hint.
            lines.Add(File.Exists(Path.Combine(AppContext.BaseDirectory, "coreclr.dll")) ? "OK · .NET-Laufzeit mitgeliefert." : "HINWEIS · Laufzeit fehlt im Programmordner (Entwicklungsstart möglich).");
            // The third argument tells the diagnostics whether the edited SIP settings still equal
            // the saved ones, found by comparing their JSON serializations. The shutdown token
            // cancels the probe when the form closes.
            IReadOnlyList<ConnectionCheck> checks = await new ConnectionDiagnostics().RunAsync(owner.edit.Sip, owner.phones.PrimaryConnectionState, JsonSerializer.Serialize(owner.edit.Sip) == JsonSerializer.Serialize(owner.repo.Settings.Sip), null, owner.shutdown.Token);
            lines.AddRange(checks.Select(DescribeCheck));
            // Each additional connection that passes IsEnabledConnection gets one line: OK with
            // its local port when SIP is on and both server and user are non-empty, otherwise a
            // hint.
            foreach (PhoneConnectionSettings connection in owner.edit.AdditionalConnections.Where(IsEnabledConnection))
            {
                lines.Add(connection.SipEnabled && connection.Sip.Server.Length > 0 && connection.Sip.User.Length > 0 ? ("OK · " + connection.Name + ": eigene SIP-Nebenstelle vorgesehen, lokaler Port " + connection.Sip.LocalPort.ToString() + ".") : ("HINWEIS · " + connection.Name + ": SIP-Zugang noch nicht vollständig eingetragen."));
            }
            // Automatic summary mail with an empty SMTP host is an error; the probe below runs
            // only when a host is set.
            if (owner.edit.Assistant.AutoEmailSummary && owner.edit.Mail.Host.Length == 0)
            {
                lines.Add("FEHLER · Automatische Gesprächs-E-Mail ist aktiv, aber SMTP ist noch nicht eingerichtet.");
            }
            if (owner.edit.Mail.Host.Length > 0)
            {
                // The bare catch turns every probe failure, cancellation included, into one error
                // line, so the remaining lines are still shown.
                try
                {
                    lines.Add("OK · " + await MailService.ProbeAsync(owner.edit.Mail, owner.shutdown.Token));
                }
                catch
                {
                    lines.Add("FEHLER · SMTP/STARTTLS nicht bestätigt. E-Mail-Einstellungen separat prüfen.");
                }
            }
            // These manual steps are appended on every run, whatever the earlier results.
            lines.Add("OFFEN · Echte Anrufe, Hörbarkeit, Besetztfall und Ausfallziel am Anschluss testen.");
            lines.Add("OFFEN · KI-Stimme unter Stimmen & Lokal anhören; MPC-Anmeldung unter Einrichtung prüfen, ohne eine Fahrt anzulegen.");
            // The form may have been closed during the awaits, so the box is written only if it
            // still exists.
            if (!result.IsDisposed)
            {
                result.Text = string.Join("\r\n", lines);
            }
        }

        internal async Task DetectLinesAsync()
        {
            // The CTI page is opened only after detection has finished.
            await owner.DetectCtiLinesAsync();
            owner.Navigate("CTI Server");
        }
    }

    /// <summary>
    /// Groups the license actions of the license page around the owning form and its token box.
    /// Each activation path stores the token in edit.License.Token, saves the settings and then
    /// navigates to the current page again so it shows the new state.
    /// </summary>
    private sealed class LicenseScope
    {
        public MainForm owner;

        public TextBox tokenBox;

        internal void CopyMachineCode()
        {
            Clipboard.SetText(this.owner.license.MachineCode);
        }

        internal void SetEmail(string v)
        {
            this.owner.edit.License.Email = v.Trim();
        }

        /// <summary>
        /// Here the fetched token is stored and saved before AcceptSignedToken is called on it.
        /// </summary>
        internal async Task RetrieveLicenseAsync()
        {
            string token = await owner.license.RetrieveAsync(owner.edit.License.Email, owner.shutdown.Token);
            owner.edit.License.Token = token;
            owner.Save();
            owner.license.AcceptSignedToken(token);
            owner.status.Text = "Lizenz online abgerufen und aktiviert.";
            owner.Navigate(owner.page);
        }

        internal async Task RefreshLicenseAsync()
        {
            // The settings are saved before the refresh call, then the page is rebuilt.
            owner.Save();
            await owner.license.RefreshAsync(owner.shutdown.Token);
            owner.Navigate(owner.page);
        }

        internal async Task ShowServerStatusAsync()
        {
            IWin32Window window = this.owner;
            string text = await this.owner.license.CheckServerAsync(this.owner.shutdown.Token);
            MessageBox.Show(window, text, "CONTOSO LicenseCenter", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        internal void ActivateToken(string token)
        {
            // Surrounding whitespace from pasting or a file is removed; an empty or
            // whitespace-only input raises an error with a message for the user.
            token = token.Trim();
            if (token.Length == 0)
            {
                throw new InvalidOperationException("Lizenzcode einfügen oder Lizenzdatei auswählen.");
            }
            // The token is accepted first, so a token that makes AcceptSignedToken throw leaves
            // edit and the saved settings unchanged. The payload Id is shown in the status bar.
            LicensePayload licensePayload = owner.license.AcceptSignedToken(token);
            owner.edit.License.Token = token;
            owner.Save();
            owner.status.Text = "Lizenzcode aktiviert: " + licensePayload.Id;
            owner.Navigate(owner.page);
        }

        internal void PasteToken()
        {
            // The box is replaced only when the clipboard holds text; nothing is activated until
            // ActivateFromBox runs.
            if (Clipboard.ContainsText())
            {
                this.tokenBox.Text = Clipboard.GetText().Trim();
            }
        }

        internal void ActivateFromBox()
        {
            this.ActivateToken(this.tokenBox.Text);
        }

        internal void ImportLicenseFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "CONTOSO-Lizenz|*.dplicense;*.txt|Alle Dateien|*.*";
            using (OpenFileDialog dialog = openFileDialog)
            {
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                {
                    // Files over 16000 bytes are rejected before reading. Smaller ones go through
                    // ActivateToken, so they are trimmed and checked the same way as pasted text.
                    if (new FileInfo(dialog.FileName).Length > 16000L)
                    {
                        throw new InvalidOperationException("Lizenzdatei zu groß.");
                    }
                    this.ActivateToken(File.ReadAllText(dialog.FileName));
                }
            }
        }
    }

    /// <summary>
    /// Saves the column layout of one grid with a delay. Width, order and state changes restart
    /// persistTimer. When it ticks, it stops itself and writes one dictionary of column layouts
    /// under key, so a drag that fires many events leads to a single save. While restoring is set,
    /// both scheduling and saving are skipped, so applying a stored layout is not written back.
    /// </summary>
    private sealed class GridLayoutScope
    {
        internal void OnPersistTimerTick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per burst of changes instead of repeating.
            this.persistTimer.Stop();
            this.PersistLayout();
        }

        internal void PersistLayout()
        {
            if (this.restoring || this.grid.IsDisposed)
            {
                return;
            }
            try
            {
                // Column keys are compared case-insensitively. Duplicate keys make ToDictionary
                // throw before the assignment; the empty catch absorbs that and leaves the stored
                // entry as it was.
                this.owner.CtiGridLayouts()[this.key] = this.grid.Columns.Cast<DataGridViewColumn>().ToDictionary(ColumnKey, ColumnLayout, StringComparer.OrdinalIgnoreCase);
                this.owner.SaveCtiGridLayouts();
            }
            catch
            {
            }
        }

        internal void SchedulePersist()
        {
            if (this.restoring || this.grid.IsDisposed)
            {
                return;
            }
            // Stop followed by Start restarts the interval, so every further change pushes the
            // save back.
            this.persistTimer.Stop();
            this.persistTimer.Start();
        }

        internal void OnColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            this.SchedulePersist();
        }

        internal void OnColumnDisplayIndexChanged(object sender, DataGridViewColumnEventArgs e)
        {
            this.SchedulePersist();
        }

        internal void OnColumnStateChanged(object sender, DataGridViewColumnStateChangedEventArgs e)
        {
            this.SchedulePersist();
        }

        /// <summary>
        /// The timer is stopped and disposed together with its grid; errors during this are
        /// ignored.
        /// </summary>
        internal void OnGridDisposed(object sender, EventArgs e)
        {
            try
            {
                this.persistTimer.Stop();
                this.persistTimer.Dispose();
            }
            catch
            {
            }
        }

        public bool restoring;

        public DataGridView grid;

        public MainForm owner;

        public string key;

        public System.Windows.Forms.Timer persistTimer;
    }

    private sealed class TimeRuleScope
    {
        /// <summary>
        /// FillWeight is relative to the other columns: a column with 200 gets twice the width of
        /// one with the default 100.
        /// </summary>
        internal void AddColumn(string prop, string title, int fill = 100)
        {
            this.grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = prop,
                HeaderText = title,
                FillWeight = fill
            });
        }

        internal void AddRule(object sender, EventArgs e)
        {
            // The default rule covers weekdays from 18:00 to 06:00, a span across midnight, with
            // priority 10. Adding it to the bound list makes it appear in the grid.
            this.rows.Add(new CtiTimeActionRule
            {
                Name = "Neue Regel",
                Priority = 10,
                Days = "Mo,Di,Mi,Do,Fr",
                Start = "18:00",
                End = "06:00",
                Mode = "Signalisieren"
            });
        }

        internal void RemoveRule(object sender, EventArgs e)
        {
            // Nothing happens when there is no current row or the row is not bound to a rule.
            if (this.grid.CurrentRow?.DataBoundItem is CtiTimeActionRule item)
            {
                this.rows.Remove(item);
            }
        }

        public DataGridView grid;

        public BindingList<CtiTimeActionRule> rows;
    }

    /// <summary>
    /// Rebuilds the TAPI bridge: it disposes the old one, detects the driver bitness again,
    /// subscribes the handlers on a new bridge and monitors the usable lines again. It throws when
    /// the CTI server is not running, and it returns after a log entry, with the current bridge
    /// untouched, when no usable TAPI line exists.
    /// </summary>
    private async Task RestartCtiTapiAsync(string reason)
    {
        if (this.integratedCtiServer == null)
        {
            throw new InvalidOperationException("CTI-Zentrale ist nicht gestartet.");
        }
        List<CtiLineRule> tapiLines = this.edit.CtiServer.Lines.Where(IsUsableTapiLine).ToList();
        if (tapiLines.Count == 0)
        {
            this.CtiLog("CTI/TAPI-Neustart übersprungen: keine aktive TAPI-Leitung.");
            return;
        }
        this.CtiLog("CTI/TAPI wird weich neu initialisiert · " + reason);
        // While this restart has no bridge set, the watchdog must not start a second one beside it.
        this.lastCtiRecoveryUtc = DateTimeOffset.UtcNow;
        try
        {
            // Errors while disposing are swallowed so that the restart goes on with a fresh
            // bridge.
            this.integratedCtiTapi?.Dispose();
        }
        catch
        {
        }
        this.integratedCtiTapi = null;
        // The set is cleared here so that afterwards it holds only the devices of this restart.
        this.integratedCtiMonitoredDevices.Clear();
        await Task.Delay(750);
        var discovery = await TapiAutoDiscovery.FindAsync(this.edit.CtiServer.DriverMode);
        // The bitness found by discovery is stored as "32-Bit" or "64-Bit" in the edited settings.
        this.edit.CtiServer.ResolvedDriverMode = (discovery.Bits32 ? "32-Bit" : "64-Bit");
        await Task.Delay(500);
        TapiBridge bridge = new TapiBridge(discovery.Bits32);
        // The handlers are attached before the bridge is stored and started, so events raised
        // during StartAsync reach them; the three Call handlers run in this order.
        bridge.Log += this.CtiLog;
        bridge.Call += this.TrackIntegratedTapiCallForRecovery;
        bridge.Call += this.TrackPhysicalTapiAnswerOwner;
        bridge.Call += this.HandleIntegratedTapiCall;
        bridge.Operation += this.HandleIntegratedTapiOperation;
        this.integratedCtiTapi = bridge;
        // The HashSet merges line rules that point at the same device, so two such rules are
        // monitored once and the logged count is the number of distinct devices.
        HashSet<int> devices = tapiLines.Select(LineDeviceId).ToHashSet();
        foreach (int device in devices)
        {
            this.integratedCtiMonitoredDevices.Add(device);
        }
        await bridge.StartAsync(devices);
        bridge.ConfigureWatchdog(this.edit.CtiMaintenance);
        this.CtiLog("CTI/TAPI-Neuinitialisierung gestartet · " + devices.Count + " Leitung(en) werden wieder überwacht. Call-Watchdog ist " + (this.edit.CtiMaintenance.AutoReleaseStaleTapiCalls ? "aktiv" : "aus") + ".");
        // The status label is updated through Ui and is skipped when it does not exist.
        this.Ui(() =>
        {
            if (this.integratedCtiState != null)
            {
                this.integratedCtiState.Text = "CTI-Zentrale läuft · TAPI überwacht";
            }
        });
    }
}
