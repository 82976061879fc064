/*
 * Runs the desk client of a CTI hub as one Windows Forms window. Settings live in a
 * DPAPI-protected file and are edited on the connection and connector pages. CtiConnection carries
 * JSON messages to and from the hub, and Received routes them on the UI thread to the call list,
 * the phonebook and the line table. Call events also pass through ConnectorEventStabilizer into
 * LocalTapiBridge for third-party software. Commands from the buttons and from the bridge go back
 * to the hub through Send, and a failed or lost connection is retried every 5 s while AutoConnect
 * is on and the window is not closing.
 */
using System.ComponentModel;
using System.Media;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AnrufPilot.Core;
using Microsoft.Win32;

namespace AnrufPilot.CtiClient;

/// <summary>
/// The client's only window. It keeps settings and profiles, pairs with and connects to the CTI hub,
/// shows lines, calls and the phonebook, sends the commands, and feeds the local TAPI bridge through
/// the stabilizer.
/// </summary>
internal sealed class ClientForm : Form
{
    /// <summary>
    /// Encrypted client settings, read once by the initializer of settings and rewritten by Save.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(Program.DataDirectory, "settings.dat");
    /// <summary>
    /// Plain-text log, appended to by Diagnostic only while WriteDiagnosticLog is on.
    /// </summary>
    private static readonly string DiagnosticPath = Path.Combine(Program.DataDirectory, "connector-diagnose.log");
    /// <summary>
    /// Nested records are read case-insensitively, so they parse whatever casing the hub writes.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Replaced as a whole by LoadProfile, so handlers that read settings when they run see the
    /// loaded profile.
    /// </summary>
    private ClientSettings settings = LoadSettings();
    private readonly BindingList<LineRow> lineRows = new();
    private readonly BindingList<CallRow> callRows = new();
    private readonly BindingList<CtiPhonebookEntry> phonebook = new();
    /// <summary>
    /// Collects phonebook chunks until phonebook_end, so the visible list is swapped in one step.
    /// </summary>
    private readonly List<CtiPhonebookEntry> phonebookIncoming = [];
    /// <summary>
    /// Maps the LookupKey form of a number to its phonebook name and is rebuilt by RefreshNames.
    /// </summary>
    private readonly Dictionary<string, string> names = new(StringComparer.Ordinal);
    /// <summary>
    /// Started after a failed or lost connection. Each tick stops it before reconnecting, so it
    /// fires once per start.
    /// </summary>
    private readonly System.Windows.Forms.Timer reconnect = new() { Interval = 5000 };
    private readonly NotifyIcon tray = new() { Icon = SystemIcons.Application, Text = "FL CTI Client", Visible = true };
    /// <summary>
    /// Serializes appends to the diagnostic file, which Diagnostic gets from both the stabilizer
    /// and Log.
    /// </summary>
    private readonly object diagnosticGate = new();
    /// <summary>
    /// Last line list from the hub. The button permissions and the fallback line for dialing come
    /// from it.
    /// </summary>
    private List<CtiLineInfo> lines = [];
    private CtiConnection? connection;
    /// <summary>
    /// Bridge, stabilizer and keepAlive are created in StartConnector on Load and disposed in
    /// Shutdown.
    /// </summary>
    private LocalTapiBridge? bridge;
    private ConnectorEventStabilizer? stabilizer;
    private LocalTapiKeepAlive? keepAlive;
    private string keepAliveText = "";
    /// <summary>
    /// connecting blocks overlapping connect attempts, and closing stops new retries during
    /// Shutdown.
    /// </summary>
    private bool connecting, closing;
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel connectionPage = Page(), connectorPage = Page();
    /// <summary>
    /// Replaced each time BuildConnectorPage runs, and bridge status updates write to whichever
    /// label is current.
    /// </summary>
    private Label connectorState = new();
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 28, Padding = new(8, 6, 8, 0), Text = "Nicht verbunden" };
    private readonly TextBox log = new() { Dock = DockStyle.Bottom, Height = 120, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly DataGridView callGrid, lineGrid, phoneGrid;
    private readonly Button take, answer, drop, dial;
    private readonly ComboBox dialLine = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly TextBox dialNumber = new() { Width = 180 }, callName = new() { Width = 220 }, bookPhone = new() { Width = 180 }, bookName = new() { Width = 260 };
    private readonly Color accent = Color.FromArgb(15, 118, 110), muted = Color.FromArgb(100, 116, 139);

    public ClientForm()
    {
        // An empty local token would let any local program in as TAPI provider, so a random one is
        // made once and kept in the settings.
        if (string.IsNullOrWhiteSpace(settings.Connector.LocalToken)) { settings.Connector.LocalToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)); Save(); }
        Text = "FL CTI Client"; Size = new Size(1180, 780); StartPosition = FormStartPosition.CenterScreen; Icon = SystemIcons.Application;

        var calls = new TabPage("Anrufe");
        callGrid = Grid("calls", callRows, ("Time", "Zeit"), ("Line", "Leitung"), ("Direction", "Richtung"), ("Caller", "Rufnummer"), ("Name", "Name"), ("State", "Status"));
        callGrid.ReadOnly = true;
        // Selecting a call refreshes the allowed actions and copies its name into the name box for
        // the phonebook button.
        callGrid.SelectionChanged += (_, _) => { UpdateActions(); if (callGrid.CurrentRow?.DataBoundItem is CallRow row) callName.Text = row.Name; };
        take = Button("Übernehmen", () => CallCommand("take"), true); answer = Button("Annehmen", () => CallCommand("answer")); drop = Button("Auflegen", () => CallCommand("drop"));
        lineGrid = Grid("lines", lineRows, ("Name", "Leitung"), ("Source", "Quelle"), ("AllowTakeover", "Übernehmen"), ("AllowAnswer", "Annehmen"), ("AllowHangup", "Auflegen"), ("AllowDial", "Wählen"), ("Forward", "An Windows-TAPI"));
        lineGrid.Dock = DockStyle.Bottom; lineGrid.Height = 150;
        // Only the Forward column is editable; the other columns mirror permissions from the hub.
        foreach (DataGridViewColumn column in lineGrid.Columns) column.ReadOnly = column.Name != "Forward";
        // The per-line switch decides which lines third-party software sees through Windows-TAPI.
        lineGrid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0 && lineGrid.Rows[e.RowIndex].DataBoundItem is LineRow row) { settings.ThirdPartyLineForwarding[row.LineKey] = row.Forward; PublishLines(); Save(); } };
        callGrid.Dock = DockStyle.Fill;
        // Docking runs from the last added control, so the grid added first fills what is left.
        calls.Controls.Add(callGrid);
        // Without a selected call the phonebook button throws, and Button shows that message in a
        // dialog.
        calls.Controls.Add(Bar(DockStyle.Top, take, answer, drop, Caption("Name"), callName, Button("Ins Telefonbuch", () => { if (callGrid.CurrentRow?.DataBoundItem is not CallRow row) throw new InvalidOperationException("Anruf auswählen."); Upsert(row.Caller, callName.Text); })));
        calls.Controls.Add(lineGrid);
        calls.Controls.Add(Bar(DockStyle.Bottom, Caption("Rufnummer"), dialNumber, Caption("über"), dialLine, dial = Button("Wählen", Dial, true)));

        var book = new TabPage("Telefonbuch");
        phoneGrid = Grid("phonebook", phonebook, ("Name", "Name"), ("Phone", "Rufnummer"), ("Updated", "Geändert"));
        phoneGrid.ReadOnly = true; phoneGrid.Dock = DockStyle.Fill;
        phoneGrid.SelectionChanged += (_, _) => { if (phoneGrid.CurrentRow?.DataBoundItem is CtiPhonebookEntry entry) { bookPhone.Text = entry.Phone; bookName.Text = entry.Name; } };
        book.Controls.Add(phoneGrid);
        // "Neu laden" asks the hub for the whole phonebook, which arrives as phonebook_begin,
        // phonebook_chunk messages and phonebook_end.
        book.Controls.Add(Bar(DockStyle.Bottom, Caption("Rufnummer"), bookPhone, Caption("Name"), bookName, Button("Speichern", () => Upsert(bookPhone.Text, bookName.Text), true), Button("Neu laden", () => Send(new { type = "phonebook_request" }))));

        var connect = new TabPage("Verbindung"); connect.Controls.Add(connectionPage);
        var connector = new TabPage("TAPI-Connector"); connector.Controls.Add(connectorPage);
        tabs.TabPages.AddRange([calls, book, connect, connector]);
        Controls.Add(tabs); Controls.Add(log); Controls.Add(status);

        tray.DoubleClick += (_, _) => ActivateFromExternal();
        tray.ContextMenuStrip = new ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add("Öffnen", null, (_, _) => ActivateFromExternal());
        tray.ContextMenuStrip.Items.Add("Beenden", null, (_, _) => Close());
        // The timer is stopped first, so a slow attempt is not joined by the next tick;
        // ConnectAsync starts it again after a failure.
        reconnect.Tick += async (_, _) => { reconnect.Stop(); await Run(() => ConnectAsync(false)); };
        // The bridge starts here, after the window handle exists, so Ui can forward its early
        // status events.
        Load += async (_, _) =>
        {
            StartConnector();
            BuildConnectionPage(); BuildConnectorPage(); UpdateActions();
            // Without a server or a token, the connection tab is shown so the user can pair first.
            if (settings.AutoConnect && settings.Server.Trim().Length > 0 && settings.Token.Length > 0) await Run(() => ConnectAsync(false));
            else tabs.SelectedTab = connect;
        };
        FormClosing += (_, _) => Shutdown();
    }

    /// <summary>
    /// Read-only view of one hub line plus the local Forward switch, which the grid edits through
    /// its setter.
    /// </summary>
    private sealed class LineRow(CtiLineInfo line, bool forward)
    {
        public string LineKey => line.LineKey;
        public string Name => line.Name;
        public string Source => line.Source;
        public bool AllowTakeover => line.AllowTakeover;
        public bool AllowAnswer => line.AllowAnswer;
        public bool AllowHangup => line.AllowHangup;
        public bool AllowDial => line.AllowDial;
        public bool Forward { get; set; } = forward;
    }

    /// <summary>
    /// Display row for one call id. Event keeps the last event, so the selected row supplies line
    /// key and call id for commands.
    /// </summary>
    private sealed class CallRow
    {
        public CtiCallEvent Event = null!;
        public string Time { get; set; } = "";
        public string Line { get; set; } = "";
        public string Direction { get; set; } = "";
        public string Caller { get; set; } = "";
        public string Name { get; set; } = "";
        public string State { get; set; } = "";
    }

    /// <summary>
    /// ToString supplies the text shown in the dial line box.
    /// </summary>
    private sealed record LineChoice(CtiLineInfo Line) { public override string ToString() => Line.Name; }

    /// <summary>
    /// A missing, unreadable or undecryptable file yields default settings; with
    /// DataProtectionScope.CurrentUser this includes a file written under another Windows account.
    /// </summary>
    private static ClientSettings LoadSettings()
    {
        try
        {
            // The file is DPAPI-protected for the current user, like the main program's data.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<ClientSettings>(ProtectedData.Unprotect(File.ReadAllBytes(SettingsPath), null, DataProtectionScope.CurrentUser)) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// The settings file is written first, and its errors reach the caller; registry errors are
    /// ignored. With StartWithWindows the current user's Run key gets the quoted executable path,
    /// otherwise the value is removed. DeleteValue with false does not throw when the value is
    /// absent.
    /// </summary>
    private void Save()
    {
        Directory.CreateDirectory(Program.DataDirectory);
        File.WriteAllBytes(SettingsPath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(settings), null, DataProtectionScope.CurrentUser));
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (settings.StartWithWindows) run.SetValue("FL CTI Client", "\"" + Application.ExecutablePath + "\"");
            else run.DeleteValue("FL CTI Client", false);
        }
        catch { }
    }

    /// <summary>
    /// The bridge and the stabilizer get functions instead of values, so they read the current
    /// preferred line and compatibility settings even after LoadProfile replaces settings.
    /// Stabilized call events go to bridge.PublishCall, and bridge status and commands are
    /// marshalled to the UI thread. A failed bridge start or a missing Windows-TAPI is only logged,
    /// and the window keeps running.
    /// </summary>
    private void StartConnector()
    {
        bridge = new LocalTapiBridge(settings.Connector, () => settings.PreferredOutgoingLineKey);
        bridge.Status += text => Ui(() => { Log(text); connectorState.Text = ConnectorState(); });
        bridge.Command += command => Ui(() => LocalCommand(command));
        stabilizer = new ConnectorEventStabilizer(() => settings.DispatchCompatibility, bridge.PublishCall, Diagnostic);
        try { bridge.Start(); Log($"Lokale TAPI-Bridge bereit auf 127.0.0.1:{settings.Connector.LocalPort}"); }
        catch (Exception ex) { Log("Lokale TAPI-Bridge nicht gestartet: " + ex.Message); }
        keepAlive = new LocalTapiKeepAlive();
        try { keepAliveText = keepAlive.Start() ? $"Windows-TAPI geladen · {keepAlive.DeviceCount} Leitung(en)" : "Windows-TAPI: " + keepAlive.LastError; }
        catch (Exception ex) { keepAliveText = "Windows-TAPI nicht verfügbar: " + ex.Message; }
        Log(keepAliveText);
    }

    /// <summary>
    /// Write failures are ignored, so logging never interrupts call handling.
    /// </summary>
    private void Diagnostic(string text)
    {
        if (!settings.DispatchCompatibility.WriteDiagnosticLog) return;
        try { lock (diagnosticGate) File.AppendAllText(DiagnosticPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}"); } catch { }
    }

    /// <summary>
    /// The retry timer is stopped and any old connection closed before the settings are checked, so
    /// a failed check leaves the client disconnected. interactive only decides whether a plain
    /// failure also shows a dialog.
    /// </summary>
    private async Task ConnectAsync(bool interactive)
    {
        if (connecting) return;
        reconnect.Stop();
        Disconnect();
        // Thrown before connecting is set; Run or the caller shows the message.
        if (settings.Server.Trim().Length == 0 || settings.Token.Length == 0) throw new InvalidOperationException("Zuerst den Kopplungscode übernehmen und den Server eintragen oder suchen.");
        connecting = true;
        // A connection is single-use; its events are wired before ConnectAsync, which already
        // raises the welcome.
        var c = new CtiConnection(settings);
        c.Message += message => Received(c, message);
        c.Disconnected += reason => Ui(() => Lost(c, reason));
        connection = c;
        SetStatus($"Verbinde mit {settings.Server}:{settings.Port} …");
        try { await c.ConnectAsync(); }
        catch (UntrustedServerException ex)
        {
            // The unconfirmed connection is dropped and connecting is cleared first, because the
            // recursive ConnectAsync below would otherwise return at once.
            Drop(c);
            connecting = false;
            if (MessageBox.Show(this, $"Erste Verbindung zu {settings.Server}:{settings.Port}.\n\nTLS-Fingerprint des Servers:\n{ex.Fingerprint}\n\nStimmt er mit dem Fingerprint in der CTI-Zentrale des AnrufPilot überein?", "FL CTI Client · Server bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            { SetStatus("Server nicht bestätigt · keine Verbindung"); return; }
            settings.ServerFingerprint = ex.Fingerprint; Save(); BuildConnectionPage();
            // The second attempt connects with the fingerprint that is now pinned in the settings.
            await ConnectAsync(interactive);
        }
        catch (Exception ex)
        {
            Drop(c);
            SetStatus("Keine Verbindung: " + ex.Message); Log("Verbindung fehlgeschlagen: " + ex.Message);
            // A changed certificate stops the connection for safety; other failures are retried.
            if (ex.Message.Contains("TLS-Zertifikat")) { MessageBox.Show(this, ex.Message, "FL CTI Client", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            if (interactive) MessageBox.Show(this, ex.Message, "FL CTI Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The timer's 5000 ms interval is the retry delay, and closing prevents a retry during
            // Shutdown.
            if (settings.AutoConnect && !closing) reconnect.Start();
        }
        finally { connecting = false; }
    }

    /// <summary>
    /// The field is cleared only if it still points to this connection, so a late failure of an old
    /// connection leaves a newer one in place.
    /// </summary>
    private void Drop(CtiConnection c) { if (connection == c) connection = null; c.Dispose(); }

    /// <summary>
    /// The field is cleared before disposing, so nothing that runs during Dispose sees a current
    /// connection. The stabilizer's call state is reset along with it.
    /// </summary>
    private void Disconnect()
    {
        var c = connection;
        connection = null;
        c?.Dispose();
        stabilizer?.Reset();
    }

    /// <summary>
    /// Disconnect events from a connection that is no longer current are ignored, for example after
    /// a reconnect has replaced it.
    /// </summary>
    private void Lost(CtiConnection c, string reason)
    {
        if (connection != c) return;
        Drop(c); stabilizer?.Reset();
        SetStatus("Verbindung getrennt: " + reason + (settings.AutoConnect ? " · neuer Versuch in 5 s" : ""));
        Log("Verbindung getrennt: " + reason);
        if (settings.AutoConnect && !closing) reconnect.Start();
    }

    /// <summary>
    /// Throws when not connected. Button handlers show that message, and LocalCommand logs it.
    /// </summary>
    private void Send(object value) => (connection ?? throw new InvalidOperationException("Keine Verbindung zur CTI-Zentrale.")).Send(value);

    /// <summary>
    /// Call events reach the stabilizer on the thread that raised them and only then go to the UI.
    /// All other messages run on the UI thread and are dropped if c has been replaced meanwhile.
    /// </summary>
    private void Received(CtiConnection c, JsonElement message)
    {
        var type = Str(message, "type");
        if (type == "call")
        {
            // CtiConnection has already acked the call with the hub's own values.
            var evt = message.GetProperty("call").Deserialize<CtiCallEvent>(Wire)!;
            // SIP calls end in states the CTI side does not count as terminal.
            if (evt.State is "Nicht erreicht" or "Übergeben") evt = evt with { State = "Beendet" };
            // A non-empty notificationLine1 ends the call at the stabilizer at once through
            // ForceTerminate instead of normal state handling, and ShowCall shows that text as the
            // state.
            var other = Str(message, "notificationLine1");
            if (other.Length > 0) stabilizer?.ForceTerminate(evt); else stabilizer?.Handle(evt);
            Ui(() => ShowCall(evt, other));
        }
        else Ui(() => { if (connection == c) HandleMessage(type, message); });
    }

    private void HandleMessage(string type, JsonElement m)
    {
        switch (type)
        {
            case "welcome":
                SetStatus($"Verbunden mit {Str(m, "server")} · Version {Str(m, "version")} · Arbeitsplatz {settings.Name}");
                Log("Angemeldet bei " + Str(m, "server"));
                break;
            case "lines":
                lines = m.GetProperty("lines").Deserialize<List<CtiLineInfo>>(Wire) ?? [];
                lineRows.Clear();
                foreach (var line in lines) lineRows.Add(new LineRow(line, !settings.ThirdPartyLineForwarding.TryGetValue(line.LineKey, out var on) || on));
                dialLine.Items.Clear();
                foreach (var line in lines.Where(x => x.AllowDial)) dialLine.Items.Add(new LineChoice(line));
                // The preferred line is preselected when it is dialable; otherwise the first
                // dialable line is chosen.
                if (dialLine.Items.Count > 0) dialLine.SelectedItem = dialLine.Items.Cast<LineChoice>().FirstOrDefault(x => x.Line.LineKey == settings.PreferredOutgoingLineKey) ?? dialLine.Items[0];
                // The bridge, the buttons and the connector page's line choices are all refreshed
                // from the new list.
                PublishLines(); UpdateActions(); BuildConnectorPage();
                Log($"{lines.Count} Leitung(en) freigegeben");
                break;
            // begin clears the buffer and each chunk appends to it, so a second transfer does not
            // mix with an earlier one.
            case "phonebook_begin": phonebookIncoming.Clear(); break;
            case "phonebook_chunk": phonebookIncoming.AddRange(m.GetProperty("contacts").Deserialize<List<CtiPhonebookEntry>>(Wire) ?? []); break;
            case "phonebook_end":
                // List change events are off while the list is filled, and one ResetBindings
                // follows, so the grid redraws once instead of once per entry.
                phonebook.RaiseListChangedEvents = false; phonebook.Clear();
                foreach (var entry in phonebookIncoming) phonebook.Add(entry);
                phonebook.RaiseListChangedEvents = true; phonebook.ResetBindings();
                // Rebuilds the name lookup and renames the existing call rows with it.
                RefreshNames();
                break;
            case "phonebook_update":
                var contact = m.GetProperty("contact").Deserialize<CtiPhonebookEntry>(Wire)!;
                // Entries match on the LookupKey form of the number. A contact without a match is
                // appended.
                var old = phonebook.FirstOrDefault(x => CtiDialPlan.LookupKey(x.Phone) == CtiDialPlan.LookupKey(contact.Phone));
                if (old is not null) phonebook[phonebook.IndexOf(old)] = contact; else phonebook.Add(contact);
                RefreshNames();
                break;
            case "phonebook_result": SetStatus(Str(m, "message")); break;
            case "command_result":
                // The hub answers in two shapes: {command, ok, message} from its command handler and
                // {operation, ok, reason} from the TAPI reply.
                var ok = m.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                var what = Str(m, "command") is { Length: > 0 } command ? command : Str(m, "operation");
                var text = Str(m, "message") is { Length: > 0 } said ? said : Str(m, "reason");
                SetStatus((ok ? "✓ " : "✗ ") + what + " · " + text); Log("Ergebnis " + what + ": " + text);
                break;
            // After login an error reports a refused command; the connection stays up.
            case "error": SetStatus("CTI-Zentrale: " + Str(m, "message")); Log("Fehler: " + Str(m, "message")); break;
        }
    }

    /// <summary>
    /// Rows are keyed by CallId, a new call goes to the top, and the list keeps the newest 100.
    /// fresh is taken before the row changes, so the balloon and ring sound come only when an
    /// incoming call first reaches Klingelt, not for repeated events in that state.
    /// </summary>
    private void ShowCall(CtiCallEvent evt, string other)
    {
        var row = callRows.FirstOrDefault(x => x.Event.CallId == evt.CallId);
        var fresh = row is null || row.Event.State != evt.State;
        if (row is null) { row = new CallRow(); callRows.Insert(0, row); while (callRows.Count > 100) callRows.RemoveAt(100); }
        row.Event = evt; row.Time = evt.Time.ToLocalTime().ToString("HH:mm:ss"); row.Line = evt.LineName; row.Direction = evt.Direction;
        // For outgoing calls the row shows the called number, so the name shown is that of the
        // other party.
        row.Caller = evt.Direction == "Ausgehend" ? evt.Called : evt.Caller; row.Name = NameFor(row.Caller);
        // "Anderweitig angenommen" closes the call here because another desk took it.
        row.State = other.Length > 0 ? other : evt.State;
        // ResetItem is needed because CallRow raises no change notifications of its own.
        callRows.ResetItem(callRows.IndexOf(row));
        UpdateActions();
        if (!fresh || evt.State != "Klingelt" || evt.Direction != "Eingehend") return;
        if (settings.Connector.ShowBalloonOnRing) tray.ShowBalloonTip(5000, "Anruf · " + evt.LineName, (row.Name.Length > 0 ? row.Name + " · " : "") + row.Caller, ToolTipIcon.Info);
        // RingSound names a WAV file; anything else rings silently (Mono's system sounds spin without a sound device).
        try { if (File.Exists(settings.RingSound)) new SoundPlayer(settings.RingSound).Play(); } catch { }
    }

    /// <summary>
    /// If two entries share a LookupKey, the later entry's name wins.
    /// </summary>
    private void RefreshNames()
    {
        names.Clear();
        foreach (var entry in phonebook) names[CtiDialPlan.LookupKey(entry.Phone)] = entry.Name;
        foreach (var row in callRows) row.Name = NameFor(row.Caller);
        callRows.ResetBindings();
    }

    private string NameFor(string phone) => names.TryGetValue(CtiDialPlan.LookupKey(phone), out var name) ? name : "";

    /// <summary>
    /// Only sends the request. The grid changes only when the hub answers with messages such as
    /// phonebook_update.
    /// </summary>
    private void Upsert(string phone, string name)
    {
        if (phone.Trim().Length == 0 || name.Trim().Length == 0) throw new InvalidOperationException("Rufnummer und Name eingeben.");
        Send(new { type = "phonebook_upsert", phone = phone.Trim(), name = name.Trim() });
    }

    /// <summary>
    /// Case-insensitive lookup that returns null when the hub no longer lists the line, which
    /// disables every call button.
    /// </summary>
    private CtiLineInfo? LineOf(string lineKey) => lines.FirstOrDefault(x => x.LineKey.Equals(lineKey, StringComparison.OrdinalIgnoreCase));

    private void UpdateActions()
    {
        // Each action follows the permission of the selected call's line.
        var line = callGrid.CurrentRow?.DataBoundItem is CallRow row ? LineOf(row.Event.LineKey) : null;
        take.Enabled = line?.AllowTakeover == true; answer.Enabled = line?.AllowAnswer == true; drop.Enabled = line?.AllowHangup == true;
        // Dialing only needs a dialable line; Dial checks the number itself.
        dial.Enabled = dialLine.Items.Count > 0;
    }

    /// <summary>
    /// The outcome arrives later as command_result and is shown in the status bar.
    /// </summary>
    private void CallCommand(string command)
    {
        if (callGrid.CurrentRow?.DataBoundItem is not CallRow row) throw new InvalidOperationException("Anruf auswählen.");
        // Commands carry the call id under "call"; only event_ack uses "callId".
        Send(new { type = "command", command, lineKey = row.Event.LineKey, call = row.Event.CallId });
        SetStatus($"{command} für {row.Caller} gesendet …");
    }

    /// <summary>
    /// Numbers typed here are sent as entered, without the outgoing number format that HubCommand
    /// applies to Windows-TAPI dials.
    /// </summary>
    private void Dial()
    {
        if (dialLine.SelectedItem is not LineChoice choice) throw new InvalidOperationException("Leitung wählen.");
        var number = dialNumber.Text.Trim();
        if (number.Length == 0) throw new InvalidOperationException("Rufnummer eingeben.");
        Send(new { type = "command", command = "dial", lineKey = choice.Line.LineKey, number });
        SetStatus($"Wählauftrag {number} über {choice.Line.Name} gesendet");
    }

    /// <summary>
    /// stabilizer is set in StartConnector before the bridge starts, so it exists whenever a bridge
    /// command arrives.
    /// </summary>
    private void LocalCommand(LocalTapiCommand command)
    {
        try
        {
            Send(HubCommand(command, settings, lines, stabilizer!));
            Log($"TAPI-Provider: {command.Command} {command.CallId}{command.Value} an die CTI-Zentrale");
        }
        catch (Exception ex) { Log("TAPI-Befehl nicht gesendet: " + ex.Message); }
    }

    /// <summary>
    /// Windows-TAPI asks for DIAL, ANSWER and DROP; the hub knows dial, take and drop. Answering at
    /// this desk is a takeover to its extension, the stabilized call id is mapped back to the hub's,
    /// and a dial without a line goes out on the standard line or else the first dialable one.
    /// </summary>
    internal static object HubCommand(LocalTapiCommand command, ClientSettings settings, IReadOnlyList<CtiLineInfo> lines, ConnectorEventStabilizer stabilizer)
    {
        // A DIAL without a line key and with an empty preferred key uses the first line with
        // AllowDial. With no such line, lineKey stays "" and is sent to the hub empty.
        var lineKey = command.LineKey.Length > 0 ? command.LineKey : settings.PreferredOutgoingLineKey;
        if (lineKey.Length == 0) lineKey = lines.FirstOrDefault(x => x.AllowDial)?.LineKey ?? "";
        if (command.Command == "DIAL")
            return new { type = "command", command = "dial", lineKey, number = CtiNumberFormat.Apply(command.Value, settings.Connector.OutgoingRemoveLeading, settings.Connector.OutgoingAddPrefix) };
        // Every command other than DIAL and ANSWER becomes drop.
        return new { type = "command", command = command.Command == "ANSWER" ? "take" : "drop", lineKey, call = stabilizer.ResolveServerCallId(command.CallId) };
    }

    /// <summary>
    /// The signature joins key=name pairs, e.g. "L1=Büro|L2=Lager". Only a change from a stored
    /// non-empty signature is logged, so the first publish is silent, and each change is saved so
    /// the next start compares against it.
    /// </summary>
    private void PublishLines()
    {
        // Lines switched off for third-party software stay out of Windows-TAPI; new lines are on.
        var forwarded = lines.Where(x => !settings.ThirdPartyLineForwarding.TryGetValue(x.LineKey, out var on) || on).ToList();
        bridge?.UpdateLines(forwarded, settings.PreferredOutgoingLineKey);
        var signature = string.Join("|", forwarded.Select(x => x.LineKey + "=" + x.Name));
        if (signature == settings.LastTapiLineSignature) return;
        if (settings.LastTapiLineSignature.Length > 0) Log("Leitungen für Windows-TAPI haben sich geändert · Drittsoftware gegebenenfalls neu starten");
        settings.LastTapiLineSignature = signature; Save();
    }

    /// <summary>
    /// Broadcasts a fixed request to DiscoveryPort from a random local port and takes only the
    /// first reply within 2 s.
    /// </summary>
    private async Task Discover()
    {
        using var udp = new UdpClient(0) { EnableBroadcast = true };
        var request = Encoding.ASCII.GetBytes("FL_ANRUFPILOT_CTI_DISCOVER_V1");
        await udp.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Broadcast, settings.DiscoveryPort));
        SetStatus("Suche AnrufPilot im lokalen Netz …");
        var receive = udp.ReceiveAsync();
        if (await Task.WhenAny(receive, Task.Delay(2000)) != receive) { SetStatus("Kein AnrufPilot im lokalen Netz gefunden."); return; }
        var reply = await receive;
        // A reply that is not JSON or has no numeric port throws, and Run shows the message.
        using var doc = JsonDocument.Parse(reply.Buffer);
        // The address comes from the answer's sender; the fingerprint is still confirmed on connect.
        settings.Server = reply.RemoteEndPoint.Address.ToString();
        settings.Port = doc.RootElement.GetProperty("port").GetInt32();
        Save(); BuildConnectionPage();
        SetStatus($"Gefunden: {Str(doc.RootElement, "server")} auf {settings.Server}:{settings.Port} · Fingerprint {Str(doc.RootElement, "fingerprint")}");
    }

    private void Pair(string code)
    {
        // CtiPairingCode.Parse splits the trimmed code into the workstation name and the token.
        var (name, token) = CtiPairingCode.Parse(code.Trim());
        // The workstation name must be the hub's account name. A new code may belong to another
        // server, so the pinned fingerprint is confirmed again on the next connect.
        settings.Name = name; settings.Token = token; settings.ServerFingerprint = "";
        Save(); BuildConnectionPage();
        SetStatus("Kopplungscode übernommen · Arbeitsplatz " + name);
    }

    private void SaveProfile(string name)
    {
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Profilnamen eingeben.");
        // ClientProfile holds the per-workstation subset under the same names, so it reads straight
        // from the settings' JSON.
        settings.Profiles[name] = JsonSerializer.Deserialize<ClientProfile>(JsonSerializer.Serialize(settings))!;
        settings.LastProfileName = name; Save(); BuildConnectionPage();
        SetStatus("Profil gespeichert: " + name);
    }

    /// <summary>
    /// The profile is merged at JSON level: each property it has overwrites the same property of
    /// the current settings, and everything else is kept. The old connection is closed before
    /// settings is replaced, and then the bridge, the pages and auto-connect follow the new values.
    /// </summary>
    private async Task LoadProfile(string name)
    {
        if (!settings.Profiles.TryGetValue(name.Trim(), out var profile)) throw new InvalidOperationException("Profil nicht gefunden.");
        var merged = JsonSerializer.SerializeToNode(settings)!.AsObject();
        // DeepClone is needed because a JsonNode can belong to only one parent.
        foreach (var item in JsonSerializer.SerializeToNode(profile)!.AsObject().ToList()) merged[item.Key] = item.Value?.DeepClone();
        Disconnect();
        settings = merged.Deserialize<ClientSettings>()!;
        settings.LastProfileName = name.Trim(); Save();
        bridge?.UpdateFormatting(settings.Connector); PublishLines();
        BuildConnectionPage(); BuildConnectorPage();
        SetStatus("Profil geladen: " + settings.LastProfileName);
        if (settings.AutoConnect && settings.Server.Trim().Length > 0 && settings.Token.Length > 0) await ConnectAsync(false);
    }

    /// <summary>
    /// Rebuilt from scratch after every change to the values it shows. Its inputs write into
    /// settings on each edit, but only Save writes the file.
    /// </summary>
    private void BuildConnectionPage()
    {
        var p = Clear(connectionPage);
        p.Controls.Add(Heading("Profil"));
        var profile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 300, Text = settings.LastProfileName };
        profile.Items.AddRange(settings.Profiles.Keys.OrderBy(x => x).Cast<object>().ToArray());
        p.Controls.Add(Row("Profil", profile));
        // Deleting uses the trimmed text, as SaveProfile and LoadProfile do.
        p.Controls.Add(Bar(AsyncButton("Profil laden", () => LoadProfile(profile.Text)), Button("Als Profil speichern", () => SaveProfile(profile.Text)),
            Button("Profil löschen", () => { settings.Profiles.Remove(profile.Text.Trim()); Save(); BuildConnectionPage(); })));
        p.Controls.Add(Heading("Kopplung mit dem AnrufPilot"));
        var code = new TextBox { Width = 520 };
        p.Controls.Add(Row("Kopplungscode (FLCTI1-…)", code));
        p.Controls.Add(Bar(Button("Kopplungscode übernehmen", () => Pair(code.Text), true), Button("Aus Zwischenablage", () => code.Text = Clipboard.GetText())));
        p.Controls.Add(Note($"Arbeitsplatz: {settings.Name} · {(settings.Token.Length > 0 ? "gekoppelt" : "noch nicht gekoppelt")}"));
        p.Controls.Add(Field("Server (Name oder IP)", settings.Server, v => settings.Server = v.Trim()));
        p.Controls.Add(Number("Client-Port", settings.Port, 1, 65535, v => settings.Port = v));
        p.Controls.Add(Number("Such-Port", settings.DiscoveryPort, 1, 65535, v => settings.DiscoveryPort = v));
        p.Controls.Add(Field("Eigene Nebenstelle", settings.Extension, v => settings.Extension = v.Trim()));
        p.Controls.Add(Check("Automatisch verbinden", settings.AutoConnect, v => settings.AutoConnect = v));
        p.Controls.Add(Check("Mit Windows starten", settings.StartWithWindows, v => settings.StartWithWindows = v));
        p.Controls.Add(Note("Bestätigter Server-Fingerprint: " + (settings.ServerFingerprint.Length > 0 ? settings.ServerFingerprint : "noch keiner (wird beim ersten Verbinden abgefragt)")));
        // Trennen stops the retry timer first, so an automatic retry does not reopen the
        // connection.
        p.Controls.Add(Bar(AsyncButton("Server suchen", Discover), AsyncButton("Verbinden", () => ConnectAsync(true), true),
            Button("Trennen", () => { reconnect.Stop(); Disconnect(); SetStatus("Getrennt"); }),
            Button("Speichern", () => { Save(); SetStatus("Einstellungen gespeichert"); })));
    }

    /// <summary>
    /// Inputs write into settings.Connector and DispatchCompatibility at once. The bridge takes the
    /// number formats and the line list only from "Übernehmen und speichern" or later publishes,
    /// and the local port is used only by a later StartConnector.
    /// </summary>
    private void BuildConnectorPage()
    {
        var p = Clear(connectorPage);
        var c = settings.Connector; var d = settings.DispatchCompatibility;
        p.Controls.Add(Heading("Lokaler TAPI-Connector"));
        p.Controls.Add(connectorState = Note(ConnectorState()));
        p.Controls.Add(Row("Lokaler Token", new TextBox { Text = c.LocalToken, ReadOnly = true, Width = 520 }));
        p.Controls.Add(Number("Lokaler Port (ab Neustart)", c.LocalPort, 1024, 65535, v => c.LocalPort = v));
        // Display texts of the form "Name · LineKey" map to line keys. The extra entry with an
        // empty key means the first dialable line, as in HubCommand.
        var choices = lines.Where(x => x.AllowDial).ToDictionary(x => x.Name + " · " + x.LineKey, x => x.LineKey);
        choices["– erste wählbare Leitung –"] = "";
        // When the preferred key is no longer dialable, the lookup yields no key and nothing is
        // preselected.
        p.Controls.Add(Choice("Standard-Wählleitung", choices.FirstOrDefault(x => x.Value == settings.PreferredOutgoingLineKey).Key ?? "", choices.Keys, v => settings.PreferredOutgoingLineKey = choices[v]));
        p.Controls.Add(Number("Eingehend: Zeichen vorn entfernen", c.IncomingRemoveLeading, 0, 10, v => c.IncomingRemoveLeading = v));
        p.Controls.Add(Field("Eingehend: Präfix voranstellen", c.IncomingAddPrefix, v => c.IncomingAddPrefix = v.Trim()));
        p.Controls.Add(Number("Ausgehend: Zeichen vorn entfernen", c.OutgoingRemoveLeading, 0, 10, v => c.OutgoingRemoveLeading = v));
        p.Controls.Add(Field("Ausgehend: Präfix voranstellen", c.OutgoingAddPrefix, v => c.OutgoingAddPrefix = v.Trim()));
        p.Controls.Add(Field("Klingelton (WAV-Datei)", settings.RingSound, v => settings.RingSound = v.Trim()));
        p.Controls.Add(Check("Hinweis bei Anruf anzeigen", c.ShowBalloonOnRing, v => c.ShowBalloonOnRing = v));
        p.Controls.Add(Check("Leitungen für Windows-TAPI zwischenspeichern", c.CacheLinesForTapi, v => c.CacheLinesForTapi = v));
        p.Controls.Add(Check("Ersten Anrufer bis Gesprächsende beibehalten", c.PreserveInitialIncomingCaller, v => c.PreserveInitialIncomingCaller = v));
        p.Controls.Add(Heading("Kompatibilität für Drittsoftware"));
        p.Controls.Add(Check("Abheben-Übergang stabilisieren", d.StabilizeAnswerTransition, v => d.StabilizeAnswerTransition = v));
        p.Controls.Add(Check("Ersatz-Call-IDs zusammenführen", d.MergeReplacementCallId, v => d.MergeReplacementCallId = v));
        p.Controls.Add(Number("Auflegen zurückhalten (ms)", d.ReleaseDelayMs, 100, 5000, v => d.ReleaseDelayMs = v));
        p.Controls.Add(Number("Fortsetzungsfenster (ms)", d.ContinuationWindowMs, 500, 10000, v => d.ContinuationWindowMs = v));
        p.Controls.Add(Check("Unbekannt-Zustände unterdrücken", d.SuppressUnknownTransition, v => d.SuppressUnknownTransition = v));
        p.Controls.Add(Check("Unbekannt während des Zurückhaltens als Abheben werten", d.UnknownMeansAnswerContinuation, v => d.UnknownMeansAnswerContinuation = v));
        p.Controls.Add(Check("Dabei 'Verbunden' melden", d.SendConnectedOnAnswerContinuation, v => d.SendConnectedOnAnswerContinuation = v));
        p.Controls.Add(Check("Wartende Rufe nach Gesprächsende neu melden", d.ReannounceWaitingIncomingAfterActiveEnds, v => d.ReannounceWaitingIncomingAfterActiveEnds = v));
        p.Controls.Add(Number("Gesprächsende verzögern (ms)", d.FinalReleaseDelayMs, 0, 2000, v => d.FinalReleaseDelayMs = v));
        p.Controls.Add(Check("Diagnoseprotokoll schreiben", d.WriteDiagnosticLog, v => d.WriteDiagnosticLog = v));
        p.Controls.Add(Bar(Button("Übernehmen und speichern", () => { bridge?.UpdateFormatting(settings.Connector); PublishLines(); Save(); SetStatus("TAPI-Connector-Einstellungen übernommen"); }, true)));
    }

    private string ConnectorState() => $"{(bridge?.ProviderConnected == true ? "TAPI-Provider verbunden" : "Kein TAPI-Provider verbunden")} · 127.0.0.1:{settings.Connector.LocalPort} · {keepAliveText}";

    /// <summary>
    /// closing is set first, so a connection loss raised during disposal does not start the retry
    /// timer. A failed save does not stop the shutdown.
    /// </summary>
    private void Shutdown()
    {
        closing = true;
        reconnect.Stop();
        try { Save(); } catch { }
        Disconnect();
        stabilizer?.Dispose(); bridge?.Dispose(); keepAlive?.Dispose();
        tray.Visible = false; tray.Dispose();
    }

    /// <summary>
    /// Brings the window back from hidden or minimized, and does nothing once the form is disposed.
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

    private void Ui(Action action)
    {
        // Late network callbacks after closing are dropped; BeginInvoke keeps them in arrival order.
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        // BeginInvoke can still throw when the handle is destroyed after the check; that case is
        // ignored.
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Errors end up in the status bar, so timer ticks and async buttons never throw out of an
    /// event handler.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    private void SetStatus(string text) => status.Text = text;
    private void Log(string text)
    {
        log.AppendText($"{DateTime.Now:HH:mm:ss} {text}{Environment.NewLine}");
        Diagnostic("STATUS · " + text);
    }
    /// <summary>
    /// Strings come back as they are and numbers as their JSON text. Anything else, including a
    /// missing property, gives "".
    /// </summary>
    private static string Str(JsonElement m, string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind is JsonValueKind.Number ? v.ToString() : "";

    private static FlowLayoutPanel Page() => new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(16) };
    /// <summary>
    /// Children are disposed, not only removed, so rebuilt pages do not leave controls behind.
    /// </summary>
    private static FlowLayoutPanel Clear(FlowLayoutPanel p)
    {
        foreach (var control in p.Controls.Cast<Control>().ToArray()) control.Dispose();
        p.Controls.Clear(); return p;
    }
    private static Label Heading(string text) => new() { Text = text, AutoSize = true, Font = new Font(SystemFonts.DefaultFont.FontFamily, 11, FontStyle.Bold), Margin = new(0, 12, 0, 6) };
    private Label Note(string text) => new() { Text = text, AutoSize = true, ForeColor = muted, MaximumSize = new(900, 0), Margin = new(0, 4, 0, 8) };
    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Padding = new(0, 8, 0, 0) };
    /// <summary>
    /// The label column is fixed at 280 pixels, so inputs line up across rows.
    /// </summary>
    private static Control Row(string label, Control input)
    {
        var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new(0, 3, 0, 3) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280)); row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new(0, 6, 12, 0) }, 0, 0);
        row.Controls.Add(input, 1, 0); return row;
    }
    private static Control Field(string label, string value, Action<string> update)
    {
        var box = new TextBox { Text = value, Width = 320 };
        // update runs on every keystroke, not only when the box loses focus.
        box.TextChanged += (_, _) => update(box.Text); return Row(label, box);
    }
    private static Control Number(string label, int value, int min, int max, Action<int> update)
    {
        // The value is clamped because NumericUpDown throws outside Minimum..Maximum.
        var n = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), Width = 120 };
        n.ValueChanged += (_, _) => update((int)n.Value); return Row(label, n);
    }
    private static Control Choice(string label, string value, IEnumerable<string> choices, Action<string> update)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        box.Items.AddRange(choices.Cast<object>().ToArray()); box.SelectedItem = value;
        // Only a real selection calls update. Setting SelectedItem to a value that is not in the
        // list selects nothing.
        box.SelectedIndexChanged += (_, _) => { if (box.SelectedItem is string s) update(s); };
        return Row(label, box);
    }
    private static CheckBox Check(string label, bool value, Action<bool> update)
    {
        var box = new CheckBox { Text = label, Checked = value, AutoSize = true, Margin = new(0, 4, 0, 4) };
        box.CheckedChanged += (_, _) => update(box.Checked); return box;
    }
    private Button Button(string text, Action action, bool primary = false)
    {
        var b = new Button { Text = text, AutoSize = true, UseMnemonic = false, FlatStyle = FlatStyle.Flat, BackColor = primary ? accent : Color.White, ForeColor = primary ? Color.White : Color.Black, Margin = new(3) };
        // Exceptions from the action are shown instead of escaping the click handler.
        b.Click += (_, _) => { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "FL CTI Client", MessageBoxButtons.OK, MessageBoxIcon.Information); } };
        return b;
    }
    private Button AsyncButton(string text, Func<Task> action, bool primary = false)
    {
        // Built through Button with an empty action to share the styling and error handling; the
        // real work runs in a second Click handler.
        var b = Button(text, () => { }, primary);
        // The button is disabled while the task runs, which blocks a double start. It may be
        // disposed meanwhile because the task can rebuild its page, as Discover and LoadProfile
        // do.
        b.Click += async (_, _) => { b.Enabled = false; try { await Run(action); } finally { if (!b.IsDisposed) b.Enabled = true; } };
        return b;
    }
    private static FlowLayoutPanel Bar(params Control[] controls) => Bar(DockStyle.None, controls);
    private static FlowLayoutPanel Bar(DockStyle dock, params Control[] controls)
    {
        var panel = new FlowLayoutPanel { Dock = dock, AutoSize = true, WrapContents = true, Margin = new(0, 6, 0, 6), Padding = new(4) };
        panel.Controls.AddRange(controls); return panel;
    }

    /// <summary>
    /// Columns are found among T's public properties by name, and bool properties become checkbox
    /// columns. Saved widths never go below MinimumWidth, and saved display indexes are applied in
    /// ascending order and only when they lie inside the column count.
    /// </summary>
    private DataGridView Grid<T>(string key, IList<T> list, params (string Name, string Label)[] columns)
    {
        var g = new DataGridView { AutoGenerateColumns = false, DataSource = list, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None };
        foreach (var (name, label) in columns)
        {
            DataGridViewColumn column = typeof(T).GetProperty(name)!.PropertyType == typeof(bool) ? new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
            column.Name = name; column.DataPropertyName = name; column.HeaderText = label; column.MinimumWidth = 50; column.Width = 150;
            g.Columns.Add(column);
        }
        // Width, order and visibility are kept per grid name in the settings and saved with them.
        foreach (DataGridViewColumn column in g.Columns)
        {
            if (settings.GridWidths.TryGetValue(key, out var widths) && widths.TryGetValue(column.Name, out var width)) column.Width = Math.Max(column.MinimumWidth, width);
            if (settings.GridVisibility.TryGetValue(key, out var shown) && shown.TryGetValue(column.Name, out var visible)) column.Visible = visible;
        }
        if (settings.GridOrder.TryGetValue(key, out var order))
            foreach (var item in order.OrderBy(x => x.Value)) if (g.Columns.Contains(item.Key) && item.Value < g.Columns.Count) g.Columns[item.Key].DisplayIndex = item.Value;
        void Keep()
        {
            var all = g.Columns.Cast<DataGridViewColumn>().ToList();
            settings.GridWidths[key] = all.ToDictionary(x => x.Name, x => x.Width);
            settings.GridOrder[key] = all.ToDictionary(x => x.Name, x => x.DisplayIndex);
            settings.GridVisibility[key] = all.ToDictionary(x => x.Name, x => x.Visible);
        }
        // Keep only changes settings in memory; the layout reaches the file with the next Save.
        g.ColumnWidthChanged += (_, _) => Keep(); g.ColumnDisplayIndexChanged += (_, _) => Keep();
        // A right click on a header toggles the columns shown.
        g.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var menu = new ContextMenuStrip();
            foreach (DataGridViewColumn column in g.Columns) { menu.Items.Add(new ToolStripMenuItem(column.HeaderText, null, (_, _) => { column.Visible = !column.Visible; Keep(); }) { Checked = column.Visible }); }
            menu.Show(Cursor.Position);
        };
        // Binding errors are swallowed, so a bad cell value does not raise the grid's error
        // dialog.
        g.DataError += (_, e) => e.ThrowException = false;
        // Checkbox edits commit at once, so CellValueChanged for the Forward switch fires without
        // leaving the cell.
        g.CurrentCellDirtyStateChanged += (_, _) => { if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        return g;
    }
}
