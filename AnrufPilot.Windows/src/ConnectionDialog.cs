/*
 * A two-tab Windows Forms dialog for checking a SIP setup and watching one test call. The first
 * tab runs ConnectionDiagnostics against the dialog's own settings and streams each result row
 * into a grid as it arrives. The second tab uses a 500 ms timer to poll the measurements callback,
 * lock onto one incoming call and show per-aspect status rows for it. The fields observeSince,
 * watchedId, selected, startingPhone and observationNote are shared between the button handlers
 * and the timer. Report joins both grids and the manual checkboxes into text. Every check token is
 * linked to a lifetime token, and that lifetime token is linked to the shutdown token passed in.
 */
using System.ComponentModel;
using System.Text;
using AnrufPilot.Core;
using CheckState = AnrufPilot.Core.CheckState;

namespace AnrufPilot.Windows;

/// <summary>
/// Owns the callbacks into the running phone; the dialog itself never starts or stops calls except
/// through startPhone.
/// </summary>
internal sealed class ConnectionDialog : Form
{
    /// <summary>
    /// Set from Json.Clone of the passed settings; the dialog reads only this field for the
    /// diagnostics run and the Register flag, never the constructor argument.
    /// </summary>
    private readonly SipSettings settings;
    /// <summary>
    /// These callbacks are invoked afresh at each use (every timer tick, every button press), so
    /// they always reflect the phone's current state rather than a snapshot.
    /// </summary>
    private readonly Func<SipConnectionState> state;
    private readonly Func<bool> sameSettings;
    private readonly Func<Task> startPhone;
    private readonly Func<IReadOnlyList<CallMeasurement>> measurements;
    /// <summary>
    /// Cancelled on FormClosing and disposed on FormClosed; because it is linked to shutdown,
    /// application shutdown cancels it too.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Non-null only while RunCheck is awaiting diagnostics; the Abbrechen button cancels it
    /// through the null-conditional call.
    /// </summary>
    private CancellationTokenSource? checking;
    /// <summary>
    /// Bound to resultGrid; rows are added one by one through the progress callback during a check.
    /// </summary>
    private readonly BindingList<ConnectionCheck> results = [];
    private readonly DataGridView resultGrid = new(), liveGrid = new();
    private readonly Button check = new(), cancel = new(), start = new(), observe = new(), stopObserve = new();
    private readonly Label headline = new(), callLabel = new();
    private readonly TextBox expectedCaller = new();
    private readonly CheckBox heard = new(), talked = new(), menuWorked = new();
    private readonly Color accent, card, ink, muted;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 500 };
    /// <summary>
    /// Non-null means an observation is running; it is also the lower bound on call start times
    /// that may be matched.
    /// </summary>
    private DateTimeOffset? observeSince;
    /// <summary>
    /// Once a call matches, its Id is kept so later calls cannot replace it during the same
    /// observation.
    /// </summary>
    private string? watchedId;
    /// <summary>
    /// Survives EndObservation, so the live grid keeps showing the last call until the next
    /// BeginObservation clears it.
    /// </summary>
    private CallMeasurement? selected;
    /// <summary>
    /// Guards RunCheck against overlap, e.g. the automatic run from Shown plus a click on "Erneut
    /// prüfen".
    /// </summary>
    private bool working;
    private bool startingPhone;
    /// <summary>
    /// Digits-only form from Normalize; an empty value means any caller matches.
    /// </summary>
    private string? callerFilter;
    /// <summary>
    /// When set, this text takes precedence over the state-derived guidance in RefreshCall while no
    /// observation is running.
    /// </summary>
    private string? observationNote;

    public ConnectionDialog(
        SipSettings settings,
        Func<SipConnectionState> state,
        Func<bool> sameSettings,
        Func<Task> startPhone,
        Func<IReadOnlyList<CallMeasurement>> measurements,
        CancellationToken shutdown,
        Color background,
        Color card,
        Color ink,
        Color muted,
        Color accent)
    {
        this.settings = Json.Clone(settings);
        this.state = state;
        this.sameSettings = sameSettings;
        this.startPhone = startPhone;
        this.measurements = measurements;
        this.card = card;
        this.ink = ink;
        this.muted = muted;
        this.accent = accent;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
        Text = "Verbindung prüfen · SelriRen";
        Size = new Size(1000, 790);
        MinimumSize = new Size(820, 650);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = background;
        ForeColor = ink;
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 10) };
        Controls.Add(tabs);
        var first = new TabPage("Verbindung") { BackColor = background, ForeColor = ink, Padding = new Padding(16) };
        var second = new TabPage("Testanruf") { BackColor = background, ForeColor = ink, Padding = new Padding(16) };
        tabs.TabPages.AddRange([first, second]);
        BuildConnection(first);
        BuildLive(second);
        timer.Tick += (_, _) => RefreshCall();
        timer.Start();
        // The first check starts automatically when the dialog is first shown.
        Shown += async (_, _) => await RunCheck();
        // Cancelling on closing stops a running check before disposal; disposal waits for
        // FormClosed, and the timer is stopped there so no tick calls RefreshCall afterwards.
        FormClosing += (_, _) => lifetime.Cancel();
        FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); lifetime.Dispose(); };
    }

    private TableLayoutPanel BuildLayout(Control parent, params RowStyle[] rows)
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        foreach (var row in rows) layout.RowStyles.Add(row);
        parent.Controls.Add(layout);
        return layout;
    }

    /// <summary>
    /// Uses the form's BackColor at creation time so the read-only text box blends into the page.
    /// </summary>
    private Control Note(string text) => new TextBox { Text = text, ReadOnly = true, Multiline = true, BorderStyle = BorderStyle.None, BackColor = BackColor, ForeColor = muted, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, TabStop = false };

    private Button MakeButton(Button button, string text, Func<Task> action, bool primary = false)
    {
        button.Text = text;
        button.AutoSize = true;
        button.MinimumSize = new Size(110, 36);
        button.Padding = new Padding(10, 5, 10, 5);
        button.Margin = new Padding(0, 4, 8, 4);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? accent : card;
        button.ForeColor = primary ? Color.White : ink;
        button.Cursor = Cursors.Hand;
        // Cancellation is silently ignored; any other exception is shown as a message box. The
        // IsDisposed check covers the dialog having closed during the await.
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!IsDisposed) MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
        return button;
    }

    private FlowLayoutPanel Buttons(params Control[] buttons)
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        panel.Controls.AddRange(buttons);
        return panel;
    }

    private void PrepareGrid(DataGridView grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.AutoGenerateColumns = false;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        grid.BackgroundColor = card;
        grid.BorderStyle = BorderStyle.None;
        grid.ScrollBars = ScrollBars.Vertical;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        // Cell padding is 6 pixels unless the Mono.Runtime type is found, in which case no padding
        // is applied.
        grid.DefaultCellStyle = new DataGridViewCellStyle { Font = Font, BackColor = card, ForeColor = ink, WrapMode = DataGridViewTriState.True, Padding = Type.GetType("Mono.Runtime") is null ? new Padding(6) : Padding.Empty, SelectionBackColor = Color.FromArgb(220, 239, 242), SelectionForeColor = Color.FromArgb(20, 40, 50) };
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { Font = Font, BackColor = accent, ForeColor = Color.White, Padding = new Padding(5) };
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        // Columns bind by DataPropertyName to Step, State and Detail of ConnectionCheck; fill
        // weights 22/12/66 give roughly a fifth, an eighth and two thirds of the width.
        foreach (var (name, header, weight) in new[] { ("Step", "Prüfung", 22), ("State", "Status", 12), ("Detail", "Ergebnis / nächster Schritt", 66) })
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = name, Name = name, HeaderText = header, FillWeight = weight, SortMode = DataGridViewColumnSortMode.NotSortable });
        grid.CellFormatting += (_, e) =>
        {
            // Only the State column (index 1) holding a CheckState is restyled: OK green, Fehler
            // red, Hinweis amber, anything else in the muted colour.
            if (e.ColumnIndex != 1 || e.Value is not CheckState value) return;
            e.CellStyle!.ForeColor = value == CheckState.OK ? Color.FromArgb(20, 135, 85) : value == CheckState.Fehler ? Color.FromArgb(205, 70, 55) : value == CheckState.Hinweis ? Color.FromArgb(174, 121, 22) : muted;
            // The enum is replaced by its name and FormattingApplied is set so the grid does no
            // further conversion.
            e.Value = value.ToString();
            e.FormattingApplied = true;
        };
    }

    private void BuildConnection(Control page)
    {
        var layout = BuildLayout(page,
            new RowStyle(SizeType.Absolute, 64F),
            new RowStyle(SizeType.AutoSize),
            new RowStyle(SizeType.Percent, 100F),
            new RowStyle(SizeType.Absolute, 62F),
            new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(Note("Prüft die angezeigten SIP-Einstellungen – auch ohne installierte Stimme oder TAPI. Der Test löst keinen Anruf aus und ändert keine Rufverteilung. Eine laufende Telefonie bleibt aktiv."), 0, 0);
        headline.AutoSize = true;
        headline.Dock = DockStyle.Fill;
        headline.Padding = new Padding(0, 8, 0, 12);
        headline.Font = new Font(Font, FontStyle.Bold);
        layout.Controls.Add(headline, 0, 1);
        PrepareGrid(resultGrid);
        resultGrid.DataSource = results;
        layout.Controls.Add(resultGrid, 0, 2);
        layout.Controls.Add(Note("OK bei SIP-Erreichbarkeit bedeutet: Ein SIP-Dienst hat geantwortet. Erst Anmeldung, Rufnummernzuordnung und ein echter Anruf belegen die Anrufannahme. Gesprächston und Weiterleitung im Reiter Testanruf prüfen."), 0, 3);
        layout.Controls.Add(Buttons(
            MakeButton(check, "Erneut prüfen", RunCheck, true),
            MakeButton(cancel, "Abbrechen", () => { checking?.Cancel(); return Task.CompletedTask; }),
            MakeButton(new Button(), "Bericht kopieren", () => { Clipboard.SetText(Report()); return Task.CompletedTask; }),
            MakeButton(new Button(), "Schließen", () => { Close(); return Task.CompletedTask; })), 0, 4);
        // Enabled only while a check runs; RunCheck toggles it on start and in its finally block.
        cancel.Enabled = false;
    }

    private async Task RunCheck()
    {
        if (working) return;
        working = true;
        results.Clear();
        check.Enabled = false;
        cancel.Enabled = true;
        // Linked to lifetime so closing the dialog also cancels a check in progress.
        checking = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        headline.Text = "Verbindung wird geprüft …";
        // Progress<T> captures the UI synchronization context at construction, so rows are added
        // on the UI thread even if diagnostics report from elsewhere.
        var progress = new Progress<ConnectionCheck>(row => { if (!IsDisposed) results.Add(row); });
        try
        {
            // state() and sameSettings() are evaluated once here, so the whole check sees the
            // phone state from the moment it started.
            var done = await new ConnectionDiagnostics().RunAsync(settings, state(), sameSettings(), progress, checking.Token);
            // The headline depends only on whether any returned row is Fehler; Hinweis or Offen
            // rows still count as a finished check.
            if (!IsDisposed) headline.Text = done.Any(r => r.State == CheckState.Fehler) ? "Einstellungen oder Zugang prüfen – siehe Ergebnis." : "Verbindungsprüfung beendet. Offene Punkte am Testanruf prüfen.";
        }
        catch (OperationCanceledException) { if (!IsDisposed) headline.Text = "Prüfung abgebrochen. Bisherige Ergebnisse bleiben sichtbar."; }
        catch { if (!IsDisposed) headline.Text = "Prüfung konnte nicht abgeschlossen werden. Netzwerk und SIP-Einstellungen prüfen."; }
        finally
        {
            // Runs on success, cancellation and failure alike, so the guard and buttons are always
            // reset and the next click can start a new check.
            checking.Dispose();
            checking = null;
            working = false;
            if (!IsDisposed) { check.Enabled = true; cancel.Enabled = false; }
        }
    }

    private void BuildLive(Control page)
    {
        var layout = BuildLayout(page,
            new RowStyle(SizeType.Absolute, 92F), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize),
            new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100F), new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(Note("1. Telefonie starten und auf die bestätigte Anmeldung warten.\r\n2. Beobachtung einschalten, dann von einem Handy die zugewiesene Rufnummer anrufen. Ansage anhören und einen Satz sprechen.\r\n3. Falls eingerichtet: Menütaste drücken und Weiterleitung an einem zweiten Telefon annehmen. Der normale Ablauf läuft; externe Weiterleitungen können Telefonkosten verursachen."), 0, 0);
        var expectedRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        expectedRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330F));
        expectedRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        expectedRow.Controls.Add(new Label { Text = "Anrufernummer (optional, wie im Verlauf)", AutoSize = true, Padding = new Padding(0, 5, 0, 5) }, 0, 0);
        expectedCaller.Dock = DockStyle.Fill;
        expectedRow.Controls.Add(expectedCaller, 1, 0);
        layout.Controls.Add(expectedRow, 0, 1);
        layout.Controls.Add(Buttons(
            MakeButton(start, "Telefonie starten", async () =>
            {
                // While this flag is set, RefreshCall leaves callLabel alone and keeps Observe
                // disabled, so the preparation text stays visible.
                startingPhone = true;
                start.Enabled = false;
                callLabel.Text = "Telefonie wird vorbereitet …";
                try { await startPhone(); }
                finally
                {
                    startingPhone = false;
                    // Start is re-enabled only if the phone did not end up started; an exception
                    // from startPhone still reaches the MakeButton handler after this finally.
                    if (!IsDisposed) start.Enabled = !state().Started;
                }
            }, true),
            MakeButton(observe, "Testanruf beobachten", BeginObservation),
            MakeButton(stopObserve, "Beobachtung beenden", () => { EndObservation(); return Task.CompletedTask; })), 0, 2);
        callLabel.AutoSize = true;
        callLabel.Dock = DockStyle.Fill;
        callLabel.Padding = new Padding(0, 8, 0, 10);
        layout.Controls.Add(callLabel, 0, 3);
        PrepareGrid(liveGrid);
        layout.Controls.Add(liveGrid, 0, 4);
        var confirmations = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        foreach (var box in new[] { heard, talked, menuWorked })
        {
            box.Text = box == heard ? "Ansage am anrufenden Telefon verständlich gehört"
                : box == talked ? "Nach Weiterleitung an beiden Telefonen verständlich gesprochen"
                : "Tastenauswahl hat den vorgesehenen Menüpunkt ausgelöst";
            box.AutoSize = true;
            box.Enabled = false;
            confirmations.Controls.Add(box);
        }
        confirmations.Controls.Add(MakeButton(new Button(), "Bericht kopieren", () => { Clipboard.SetText(Report()); return Task.CompletedTask; }));
        layout.Controls.Add(confirmations, 0, 5);
        RefreshCall();
    }

    private Task BeginObservation()
    {
        // These exceptions surface as message boxes through MakeButton; observation then does not
        // begin.
        if (!state().Started || !sameSettings()) throw new InvalidOperationException("Zuerst die Telefonie mit diesen Einstellungen starten. Bei geänderten SIP-Daten die Telefonie schließen, speichern und neu starten.");
        if (settings.Register && !state().Registered) throw new InvalidOperationException("Die SIP-Anmeldung ist noch nicht bestätigt. Den Verbindungsstatus prüfen.");
        // Takes the filter once at the start; the caller box is disabled until EndObservation so
        // it cannot drift during an observation.
        callerFilter = Normalize(expectedCaller.Text);
        watchedId = null;
        selected = null;
        observationNote = null;
        // UTC is stored here and compared with CallMeasurement.Started; calls that began before
        // this moment are ignored.
        observeSince = DateTimeOffset.UtcNow;
        heard.Checked = talked.Checked = menuWorked.Checked = false;
        expectedCaller.Enabled = false;
        RefreshCall();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps ASCII digits and drops a leading "00", so "0049 30 1234" and "+49 30 1234" both become
    /// "49301234" and compare equal.
    /// </summary>
    private static string Normalize(string value)
    {
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        return digits.StartsWith("00") ? digits[2..] : digits;
    }

    /// <summary>
    /// Clears only observeSince; watchedId and selected stay, so the last call remains visible in
    /// the grid.
    /// </summary>
    private void EndObservation()
    {
        observeSince = null;
        expectedCaller.Enabled = true;
        observationNote = "Beobachtung beendet. Die Telefonie und laufende Gespräche bleiben aktiv.";
        callLabel.Text = observationNote;
    }

    private void RefreshCall()
    {
        if (IsDisposed) return;
        // Start stays disabled while the phone is starting or already started.
        start.Enabled = !startingPhone && !state().Started;
        observe.Enabled = observeSince is null && !startingPhone;
        stopObserve.Enabled = observeSince is not null;
        if (observeSince is not null)
        {
            var records = measurements();
            // Before a lock, picks the earliest call started at or after observeSince that matches
            // the filter (MinBy gives null when none match); after a lock, looks it up by Id.
            var current = watchedId is null
                ? records.Where(c => c.Started >= observeSince && (string.IsNullOrEmpty(callerFilter) || Normalize(c.Caller) == callerFilter)).MinBy(c => c.Started)
                : records.FirstOrDefault(c => c.Id == watchedId);
            // If the locked call is no longer in the list, current is null and the previously
            // selected measurement is kept.
            if (current is not null)
            {
                selected = current;
                watchedId = current.Id;
            }
            if (selected is null)
            {
                callLabel.Text = "Warte auf einen neuen Testanruf …";
                // The 120-second timeout applies only while no call has been matched; a matched
                // call is followed indefinitely.
                if (DateTimeOffset.UtcNow - observeSince > TimeSpan.FromSeconds(120))
                {
                    // EndObservation sets its own note, which is then overwritten with the timeout
                    // explanation.
                    EndObservation();
                    observationNote = "Kein passender Anruf in 2 Minuten. Rufnummernzuordnung, Anruferfilter und Anrufverteilung im Router prüfen; danach erneut beobachten.";
                    callLabel.Text = observationNote;
                }
            }
            else callLabel.Text = $"Anruf von {selected.Caller} · {selected.Started.ToLocalTime():HH:mm:ss}{(selected.Ended ? " · beendet" : " · aktiv")} – stimmt die Anrufernummer mit Ihrem Testtelefon überein?";
        }
        else if (selected is null && !startingPhone)
        {
            var current = state();
            callLabel.Text = observationNote ?? (!current.Started
                ? "Telefonie noch nicht gestartet. Die Verbindungsprüfung funktioniert bereits ohne aktive Telefonie."
                : !sameSettings() ? "Geänderte SIP-Daten: Telefonie schließen, speichern und neu starten."
                : !current.Registered && settings.Register ? current.ResponseCode is int code ? $"Anmeldung nicht bestätigt · SIP {code}. {ConnectionDiagnostics.ResponseHint(code)}" : "SIP-Anmeldung läuft. Auf die Bestätigung warten; bei Verzögerung Verbindung prüfen."
                : !current.Registered ? "SIP-Empfang ohne Registrierung aktiv. Jetzt einen Testanruf beobachten."
                : "SIP-Anmeldung bestätigt. Jetzt Testanruf beobachten wählen und von extern anrufen.");
        }
        // Manual confirmations are enabled only for a call that was accepted; a missing call or
        // one that was signalled but not accepted leaves them disabled.
        heard.Enabled = talked.Enabled = menuWorked.Enabled = selected?.Accepted == true;
        // A fresh BindingList on every tick rebinds the grid, so each 500 ms the rows reflect the
        // latest measurement values.
        liveGrid.DataSource = new BindingList<ConnectionCheck>(LiveRows());
    }

    private List<ConnectionCheck> LiveRows()
    {
        // Read once into a local so all six rows describe the same measurement.
        var current = selected;
        return
        [
            new("Anrufannahme", current?.Accepted == true ? CheckState.OK : CheckState.Offen,
                current is null ? "Warte auf Testanruf" : current.Accepted ? (current.Ended ? "Anruf wurde angenommen und ist beendet." : "Anruf wurde angenommen.") : "Anruf signalisiert, aber noch nicht angenommen."),
            new("Sprachformat", current?.Accepted == true ? CheckState.OK : CheckState.Offen, current?.Codec ?? "Noch nicht ausgehandelt"),
            new("Telefon → App", current?.IncomingPackets > 0 ? CheckState.OK : CheckState.Offen,
                current is null ? "Noch keine Messwerte" : $"{current.IncomingPackets} Audiopakete empfangen; {current.IncomingSignalPackets} mit messbarem Signal. Bei 0 sprechen; bleibt es 0, RTP/Firewall prüfen."),
            new("App → Telefon", current?.OutgoingPackets > 0 ? CheckState.OK : CheckState.Offen,
                current is null ? "Noch keine Messwerte" : $"{current.OutgoingPackets} Audiopakete abgesendet; {current.OutgoingSignalPackets} mit messbarem Signal. Das beweist noch keine Hörbarkeit am Telefon."),
            new("Tastentöne", current?.Digits > 0 ? CheckState.OK : CheckState.Offen,
                current is null ? "Während des Menüs eine Taste drücken." : $"{current.Digits} RTP-Tastentöne erkannt. Bei 0 RFC2833/4733 in der Anlage prüfen; die Taste kann den normalen Ablauf auslösen."),
            new("Weiterleitung", current?.Transfer.Contains("fehlgeschlagen") == true || current?.Transfer.Contains("gescheitert") == true ? CheckState.Fehler : CheckState.Offen,
                current?.Transfer ?? "Noch nicht ausgeführt. Ziel und Weiterleitungsart im Ablauf festlegen.")
        ];
    }

    private string Report()
    {
        // The timestamp uses local time with offset, e.g. "2024-… 14:05:09 +02:00" style, followed
        // by one line per check row.
        var result = new StringBuilder("SelriRen · Verbindungsdiagnose · ").AppendLine(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        foreach (var row in results) result.AppendLine($"{row.Step} | {row.State} | {row.Detail}");
        // LiveRows carries no caller number, so the copied report omits it; only the UI label
        // shows the caller.
        result.AppendLine().AppendLine("Beobachteter Testanruf (ohne Anrufernummer):");
        foreach (var row in LiveRows()) result.AppendLine($"{row.Step} | {row.State} | {row.Detail}");
        // Checkbox values are written as True/False; they are recorded even when the boxes were
        // never enabled.
        result.AppendLine($"Manuell bestätigt: Ansage hörbar={heard.Checked}; Gespräch nach Weiterleitung={talked.Checked}; Menütaste wirksam={menuWorked.Checked}");
        return result.ToString();
    }
}
