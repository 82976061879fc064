/*
 * Builds the main window and wires the app's services: a settings object taken from the
 * repository, the announcement, MPC, license, dispatch and telephony services, a tray icon, and
 * timers for license refresh, live refresh, telephony scheduling and CTI maintenance. Telephony
 * events come back through the hub's handlers, which set status text, power state and a
 * live-refresh flag that the refresh timer reads. Commands from CTI hub clients are checked
 * against the configured line rules, then sent to a virtual test call, the SIP telephony hub or
 * the PBX TAPI layer. The file also builds the legal and privacy page and exports its text.
 */
#nullable enable
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Media;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

sealed partial class MainForm : Form
{
    readonly BindingList<CtiClientPresence> integratedCtiClients = new();
    private readonly LocalRuntime localRuntime = new();
    /// <summary>
    /// 3,600,000 ms is one hour; each tick purges stored data and then refreshes the license.
    /// </summary>
    private readonly System.Windows.Forms.Timer licenseTimer = new(){Interval=3600000};
    private readonly TapiClient tapi = new();
    private readonly FlowLayoutPanel sidebar=new(), content=new();
    private readonly Label status=new(), tapiStatus=new();
    private readonly Button connect=new();
    private readonly NotifyIcon tray=new();
    /// <summary>
    /// Fires every 1.8 s, but the live view is only redrawn when liveRefreshPending is set or the
    /// Live-Monitor page is showing.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh=new(){Interval=1800};
    /// <summary>
    /// Starts true so that the first refresh tick redraws once, whatever page is open.
    /// </summary>
    private bool liveRefreshPending=true;
    private readonly System.Windows.Forms.Timer telephonyScheduleTimer=new(){Interval=30000};
    private readonly System.Windows.Forms.Timer ctiMaintenanceTimer=new(){Interval=15000};
    private readonly CancellationTokenSource shutdown=new();
    /// <summary>
    /// Maps a TAPI call id, compared case-insensitively, to the hub client that asked for take,
    /// answer or drop on it, so that client can be told the later outcome.
    /// </summary>
    private readonly Dictionary<string,CtiHubServer.ClientSession> pendingTapiCommands=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds demo test calls by call id; it is read and written without the activeCtiCalls lock.
    /// </summary>
    private readonly Dictionary<string, CtiCallEvent> virtualCtiCalls = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CtiCallEvent> activeCtiCalls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lock for every access to activeCtiCalls shown here, because live call state is kept apart
    /// from the virtual calls.
    /// </summary>
    private readonly object activeCtiCallsGate = new();
    private readonly HashSet<int> integratedCtiMonitoredDevices=new();
    private readonly System.Collections.Generic.Queue<string> ctiLogHistory = new();
    private readonly System.Collections.Generic.Queue<string> ctiUiLogPending = new();
    /// <summary>
    /// One lock guards both log queues, the stored history and the lines not yet shown in the UI.
    /// </summary>
    private readonly object ctiLogHistoryGate = new();
    private DateTimeOffset lastCtiHealthCheckUtc = DateTimeOffset.MinValue;
    private DateTimeOffset lastCtiTransportCheckUtc = DateTimeOffset.MinValue;
    private DateTimeOffset lastCtiRecoveryUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Local date of the last scheduled CTI run; it is set to today when the process starts with
    /// --maintenance-restart.
    /// </summary>
    private DateTime lastCtiScheduledRun = DateTime.MinValue;
    /// <summary>
    /// Initial page name, but the constructor ends by navigating to Live-Monitor.
    /// </summary>
    private string page = "Übersicht";
    private readonly Color accent = Color.FromArgb(0,112,126);

    public MainForm(Repository repository, HttpClient http)
    {
        // The order matters: the license service must exist before the dispatch router and
        // telephony hub, which take it as a dependency. InitializeTrial runs before either of them
        // is built.
        repo = repository;
        CtiPhonebookBridge.Attach(repo);
        edit = repo.Settings;
        speech = new AnnouncementService(Path.Combine(Program.DataDirectory, "Ansagen"), http);
        mpc = new MpcClient(http, repo);
        license = new LicenseService(repo, http, MachineCode(), Program.InstallationUtc());
        license.InitializeTrial();
        dispatch = new DispatchRouter(repo, http, mpc, license);
        phones = new TelephonyHub(repo, speech, dispatch, license);
        // A token shorter than 32 characters, including an empty one, is replaced by 32 random
        // bytes as 64 hex characters and saved at once, so later starts keep the same token.
        if (edit.Local.AccessToken.Length < 32)
        {
            edit.Local.AccessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            repo.SetSettings(edit);
        }
        // A failed purge only shows a warning; the license refresh after it still runs on every
        // tick.
        licenseTimer.Tick += async (_, _) =>
        {
            try { repo.Purge(); }
            catch { status.Text = "Automatische Bereinigung fehlgeschlagen. Aufnahmen prüfen."; }
            await RefreshLicense();
        };
        licenseTimer.Start();
        Text = "FL AnrufPilot · CALNOREX";
        Size = new Size(1280, 850);
        MinimumSize = new Size(1020, 700);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        Font = new Font("Segoe UI", 9.5f);
        // If the icon file is missing or unreadable, the stock application icon is used; the tray
        // icon later copies whichever one was set.
        try { Icon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "AnrufPilot.ico")); }
        catch { Icon = SystemIcons.Application; }
        // Fills the theme color fields (background, card, ink, muted) that the telephony Changed
        // handler and the pages read.
        Colors();
        BuildShell();
        // After a DPI change, the content layout and the navigation are both fitted again.
        WhenDpiChanges(() => { Fit(); FitNavigation(); });
        phones.Status += s => Ui(() => status.Text = s);
        phones.Changed += () => Ui(() =>
        {
            // Status text turns to the accent color only while the hub reports Ready. TAPI
            // readiness follows the primary SIP line alone.
            status.ForeColor = phones.Ready ? accent : muted;
            tapi.SetReady(phones.PrimarySipReady);
            // SetThreadExecutionState with ES_CONTINUOUS | ES_SYSTEM_REQUIRED keeps Windows from
            // sleeping while telephony is ready; ES_CONTINUOUS alone clears that request again.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetThreadExecutionState(phones.Ready ? 0x80000001u : 0x80000000u);
            liveRefreshPending = true;
        });
        // Calls seen on SIP are passed on to CTI clients, and PBX TAPI events flow in through
        // TapiEvent.
        phones.CallObserved += PublishSipCti;
        tapi.Event += TapiEvent;
        tapi.Error += message => Ui(() => tapiStatus.Text = message);
        tray.Icon = Icon;
        tray.Text = "FL AnrufPilot";
        tray.Visible = true;
        tray.DoubleClick += (_, _) => ShowWindow();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Öffnen", null, (_, _) => ShowWindow());
        menu.Items.Add("Telefonie stoppen", null, (_, _) => Stop());
        menu.Items.Add("Beenden", null, (_, _) => Exit());
        tray.ContextMenuStrip = menu;
        // Clears the flag before redrawing, so a change that comes in during RefreshLive sets it
        // again and is drawn on the next tick.
        refresh.Tick += (_, _) =>
        {
            if (liveRefreshPending || page == "Live-Monitor")
            {
                liveRefreshPending = false;
                RefreshLive();
            }
        };
        refresh.Start();
        // Minimizing hides the window entirely; the tray double-click or the Öffnen menu item
        // brings it back.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) Hide(); };
        // Closing the window only hides it while closing is false. The form really closes only
        // once that flag is set; Application.Exit (Program.Fatal) sets it and removes the tray icon.
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.ApplicationExitCall && !closing) { closing = true; tray.Visible = false; tray.Dispose(); } };
        // Any other close attempt while closing is false is cancelled and only hides the window,
        // with an optional balloon tip that says the app keeps running.
        FormClosing += (_, e) =>
        {
            if (!closing)
            {
                e.Cancel = true;
                Hide();
                if (edit.ShowTrayNotifications) tray.ShowBalloonTip(2500, "FL AnrufPilot", "FL AnrufPilot läuft im Infobereich weiter. Zum Beenden das Symbol rechts anklicken.", ToolTipIcon.Info);
            }
        };
        // Scheduled checks pass false; the Shown handler makes the first check with true.
        telephonyScheduleTimer.Tick += async (_, _) => await EvaluateTelephonyStartModeAsync(false);
        telephonyScheduleTimer.Start();
        // An instance started by the maintenance restart counts today's scheduled restart as done.
        if (Environment.GetCommandLineArgs().Contains("--maintenance-restart")) lastCtiScheduledRun = Rules.Local(DateTimeOffset.UtcNow, edit.TimeZone).Date;
        ctiMaintenanceTimer.Tick += async (_, _) => await EvaluateCtiMaintenanceAsync();
        ctiMaintenanceTimer.Start();
        // Runs after the window first appears: the license is refreshed before the integrated CTI
        // starts, and the telephony start mode is checked after that. Only then is the window
        // minimized to the tray if configured.
        Shown += async (_, _) =>
        {
            await RefreshLicense();
            if (edit.CtiServer.Enabled) await Run(StartIntegratedCtiAsync);
            await EvaluateTelephonyStartModeAsync(true);
            if (edit.StartMinimized)
            {
                WindowState = FormWindowState.Minimized;
                Hide();
            }
        };
        Navigate("Live-Monitor");
    }

    void Colors()
    {
        // Only the exact value "Dunkel" selects the dark palette; any other theme value gives the
        // light colors.
        bool dark = edit.Theme == "Dunkel";
        background = dark ? Color.FromArgb(20, 29, 37) : Color.FromArgb(242, 246, 249);
        card = dark ? Color.FromArgb(31, 43, 53) : Color.White;
        ink = dark ? Color.FromArgb(232, 240, 244) : Color.FromArgb(25, 42, 56);
        muted = dark ? Color.FromArgb(164, 182, 193) : Color.FromArgb(87, 109, 125);
        BackColor = background;
        ForeColor = ink;
    }

    /// <summary>
    /// Dials from this workstation through the integrated CTI. Bad input or a missing setup throws
    /// InvalidOperationException with a user-facing message, while cancelling any dialog returns
    /// without dialing.
    /// </summary>
    void DialViaIntegratedCti(string number)
    {
        // A null number becomes empty and then fails the phone check below.
        number = (number ?? "").Trim();
        if (!Rules.ValidPhone(number)) throw new InvalidOperationException("Bitte eine gültige Rufnummer eingeben.");
        if (integratedCtiTapi is null) throw new InvalidOperationException("Die CTI-Zentrale bzw. Anlagen-TAPI ist noch nicht gestartet. Unter CTI-Zentrale zuerst 'Alles automatisch erkennen' und anschließend 'CTI-Zentrale starten' wählen.");
        // Only enabled TAPI lines with dialing allowed qualify; the source is compared
        // case-insensitively.
        var lines = edit.CtiServer.Lines.Where(x => x.Enabled && x.Source.Equals("TAPI", StringComparison.OrdinalIgnoreCase) && x.AllowDial).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Keine zum Wählen freigegebene TAPI-Leitung vorhanden.");
        CtiLineRule line = lines[0];
        // With exactly one line it is used directly; with more, the user picks one, and closing
        // the chooser or having no selection cancels.
        if (lines.Count > 1)
        {
            using var chooser = new Form { Text = "Leitung zum Wählen auswählen", Size = new Size(650, 380), StartPosition = FormStartPosition.CenterParent, Font = Font };
            var list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name", DataSource = lines };
            var ok = new Button { Text = "Über diese Leitung wählen", Dock = DockStyle.Bottom, Height = 44, DialogResult = DialogResult.OK };
            chooser.Controls.Add(list); chooser.Controls.Add(ok);
            if (chooser.ShowDialog(this) != DialogResult.OK || list.SelectedItem is not CtiLineRule selected) return;
            line = selected;
        }
        // The user confirms every call, because dialing can cost money.
        if (MessageBox.Show(this, $"Jetzt {number} über '{line.Name}' wählen? Es können Telefonkosten entstehen.", "FL CTI · Wählen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        integratedCtiTapi.Dial(line.DeviceId, number);
        status.Text = "Wählauftrag an " + line.Name + " übergeben.";
    }

    /// <summary>
    /// Runs one JSON command from a hub client. Any failure is logged with the client's name and
    /// sent back as an "error" message instead of being thrown.
    /// </summary>
    void HandleIntegratedCtiCommand(CtiHubServer.ClientSession client, JsonElement root)
    {
        string lineKey = "";
        try
        {
            // A missing command, lineKey or call property reads as an empty string, which matches
            // no command branch and no rule key unless one is configured empty.
            string command = root.TryGetProperty("command", out var c) ? c.GetString() ?? "" : "";
            lineKey = root.TryGetProperty("lineKey", out var lk) ? lk.GetString() ?? "" : "";
            // The line must be enabled, match the key and allow this client's name; otherwise the
            // command is refused before anything else runs.
            var rule = edit.CtiServer.Lines.FirstOrDefault(x => x.Enabled && CtiHubServer.LineKeyOf(x) == lineKey && x.Allows(client.Name))
                ?? throw new InvalidOperationException("Leitung ist für diesen Arbeitsplatz nicht freigegeben.");
            string callId = root.TryGetProperty("call", out var cc) ? cc.GetString() ?? "" : "";
            // The named call must be on that line too, so an allowed key cannot act on another line's call.
            CtiCallEvent? known; lock (activeCtiCallsGate) activeCtiCalls.TryGetValue(callId, out known);
            // For take, answer and drop, a virtual call with that id is checked first, then the
            // active call. An unknown id gives a null LineKey, which never equals the key, so the
            // command is refused. Dial is not checked here because it names no call.
            if (command is "take" or "answer" or "drop" && (virtualCtiCalls.TryGetValue(callId, out var named) ? named : known)?.LineKey != lineKey)
                throw new InvalidOperationException("Der Anruf gehört nicht zu dieser Leitung.");
            // Demo calls never reach SIP or TAPI: their state is changed here and published so
            // that clients and the telephony hub see a normal call flow.
            if (callId.StartsWith("demo-", StringComparison.OrdinalIgnoreCase) && virtualCtiCalls.TryGetValue(callId, out var virtualCall))
            {
                // drop maps to Beendet, take or answer to Verbunden; dial and any other command
                // map to empty and are refused.
                string state = command switch { "drop"=>"Beendet", "take" or "answer"=>"Verbunden", _=>"" };
                if (state.Length == 0) throw new InvalidOperationException("Dieser Befehl ist für den virtuellen Testanruf nicht vorgesehen.");
                var updatedVirtual = virtualCall with { State = state, Time = DateTimeOffset.Now };
                // Only a connect records which client took the call, along with its caller.
                if (state == "Verbunden") integratedCtiServer?.MarkCallOwnerIntent(callId, updatedVirtual.LineKey, client.Name, updatedVirtual.Caller);
                integratedCtiServer?.PublishCall(updatedVirtual);
                phones.ObserveExternal(new CallSignal("CTI-Test", $"cti-test-{virtualCall.DeviceId}", virtualCall.LineName, virtualCall.CallId, "Eingehend", state, virtualCall.Caller, virtualCall.Called, updatedVirtual.Time, null));
                // An ended demo call is forgotten; otherwise the stored copy is replaced by the
                // updated record.
                if (state == "Beendet") virtualCtiCalls.Remove(callId); else virtualCtiCalls[callId] = updatedVirtual;
                client.Send(new { type = "command_result", command, ok=true, message = "Virtueller Testanruf: " + state });
                return;
            }
            // SIP lines accept only drop, and only when hangup is allowed; the return keeps SIP
            // commands out of the TAPI branches below.
            if (rule.Source == "SIP")
            {
                if (command == "drop" && rule.AllowHangup)
                {
                    phones.Hangup(callId);
                }
                else
                    throw new InvalidOperationException("Diese SIP-Leitung unterstützt über CTI derzeit nur Anrufanzeige/Auflegen. Gespräche übernimmt der AnrufPilot direkt.");
                return;
            }
            if (integratedCtiTapi is null) throw new InvalidOperationException("Anlagen-TAPI ist nicht aktiv.");
            // Takeover moves the call to the client's own extension, so a missing or invalid
            // extension is refused before anything is recorded.
            if (command == "take" && rule.AllowTakeover)
            {
                if (!Rules.ValidPhone(client.Extension)) throw new InvalidOperationException("Arbeitsplatz-Nebenstelle fehlt.");
                // The client is stored under the call id before Redirect, so the TAPI result can
                // be matched to it. The reply only says the request was handed over.
                pendingTapiCommands[callId] = client;
                integratedCtiServer?.MarkCallOwnerIntent(callId, CtiHubServer.LineKeyOf(rule), client.Name, ActiveCallerFor(callId));
                integratedCtiTapi.Redirect(callId, client.Extension);
                client.Send(new { type = "command_result", command = "take_pending", ok = true, message = "Übernahme an Anlagen-TAPI übergeben …" });
            }
            else if (command == "dial" && rule.AllowDial)
            {
                // The number comes from the command's own "number" property and is checked again
                // here, not trusted from the client.
                string number = root.TryGetProperty("number", out var n) ? n.GetString() ?? "" : "";
                if (!Rules.ValidPhone(number)) throw new InvalidOperationException("Rufnummer ungültig.");
                integratedCtiTapi.Dial(rule.DeviceId, number);
                client.Send(new { type = "command_result", command = "dial_pending", ok = true, message = "Wählauftrag an Anlagen-TAPI übergeben …" });
            }
            else if (command == "answer" && rule.AllowAnswer)
            {
                pendingTapiCommands[callId] = client;
                integratedCtiServer?.MarkCallOwnerIntent(callId, CtiHubServer.LineKeyOf(rule), client.Name, ActiveCallerFor(callId));
                integratedCtiTapi.Answer(callId);
                client.Send(new { type = "command_result", command = "answer_pending", ok = true, message = "Annehmen an Anlagen-TAPI übergeben …" });
            }
            else if (command == "drop" && rule.AllowHangup)
            {
                // Unlike take and answer, drop stores the pending client but marks no call owner.
                pendingTapiCommands[callId] = client;
                integratedCtiTapi.Drop(callId);
                client.Send(new { type = "command_result", command = "drop_pending", ok = true, message = "Auflegen an Anlagen-TAPI übergeben …" });
            }
            else throw new InvalidOperationException("Dieser Befehl ist für die Leitung nicht freigegeben.");
        }
        catch (Exception ex)
        {
            CtiLog($"{client.Name}: {ex.Message}");
            client.Send(new { type = "error", message = ex.Message });
        }
    }


    void LegalPage()
    {
        Title("Rechtliches & Datenschutz", "Anbieterangaben, Copyright und die wichtigsten Datenschutzinformationen direkt in der Software. Fehlende Pflichtangaben werden sichtbar markiert.");
        var provider = Group("Anbieter / Hersteller");
        provider.Controls.Add(Field("Anbieter / Marke", edit.Legal.ProviderName, v => edit.Legal.ProviderName=v.Trim()));
        provider.Controls.Add(Field("Inhaber / Verantwortlicher", edit.Legal.OwnerName, v => edit.Legal.OwnerName=v.Trim()));
        provider.Controls.Add(Field("Straße / Hausnummer", edit.Legal.Street, v => edit.Legal.Street=v.Trim()));
        provider.Controls.Add(Field("PLZ / Ort", edit.Legal.PostalCity, v => edit.Legal.PostalCity=v.Trim()));
        provider.Controls.Add(Field("Land", edit.Legal.Country, v => edit.Legal.Country=v.Trim()));
        provider.Controls.Add(Field("Geschäftliche E-Mail", edit.Legal.Email, v => edit.Legal.Email=v.Trim()));
        provider.Controls.Add(Field("Webseite", edit.Legal.Website, v => edit.Legal.Website=v.Trim()));
        provider.Controls.Add(Field("USt-IdNr. / Wirtschafts-ID (falls vorhanden)", edit.Legal.VatId, v => edit.Legal.VatId=v.Trim()));
        provider.Controls.Add(Field("Register / Registernummer (falls vorhanden)", edit.Legal.RegisterInfo, v => edit.Legal.RegisterInfo=v.Trim()));
        provider.Controls.Add(Field("Datenschutz-Kontakt (leer = E-Mail oben)", edit.Legal.PrivacyContact, v => edit.Legal.PrivacyContact=v.Trim()));
        var overview = Group("Prüfung der Angaben");
        // Only the five basic contact fields count as required; website, country, VAT and register
        // details and the privacy contact may stay empty.
        var missing = new List<string>();
        if(string.IsNullOrWhiteSpace(edit.Legal.ProviderName))missing.Add("Anbieter");
        if(string.IsNullOrWhiteSpace(edit.Legal.OwnerName))missing.Add("Inhaber / Verantwortlicher");
        if(string.IsNullOrWhiteSpace(edit.Legal.Street))missing.Add("Anschrift");
        if(string.IsNullOrWhiteSpace(edit.Legal.PostalCity))missing.Add("PLZ / Ort");
        if(string.IsNullOrWhiteSpace(edit.Legal.Email))missing.Add("geschäftliche E-Mail");
        overview.Controls.Add(new Label{Text=missing.Count==0?"✓ Die grundlegenden Anbieter-Kontaktdaten sind eingetragen.":"Noch ergänzen: "+string.Join(", ",missing),AutoSize=true,MaximumSize=new(850,0),ForeColor=missing.Count==0?accent:System.Drawing.Color.DarkOrange});
        overview.Controls.Add(new Label{Text="USt-IdNr., Wirtschafts-ID und Registerangaben nur eintragen, wenn sie für dein Unternehmen tatsächlich vorhanden bzw. einschlägig sind. Die Software erfindet solche Angaben bewusst nicht.",AutoSize=true,MaximumSize=new(850,0),ForeColor=muted});
        var copy = Group("Copyright / Software");
        copy.Controls.Add(new Label{Text=CopyrightText(),AutoSize=true,MaximumSize=new(850,0)});
        copy.Controls.Add(new Label{Text="FL AnrufPilot einschließlich CTI-Zentrale, FL CTI Client und FL Client TAPI-Connector wird als ein Produkt lizenziert. Drittanbieter-Komponenten und deren Lizenztexte bleiben von diesem Copyright unberührt.",AutoSize=true,MaximumSize=new(850,0),ForeColor=muted});
        var privacy = Group("Datenschutz in dieser Installation");
        privacy.Controls.Add(new Label{Text=PrivacySummary(),AutoSize=true,MaximumSize=new(850,0)});
        privacy.Controls.Add(new Label{Text="Gesprächsaufzeichnungen bleiben standardmäßig eine gesonderte Funktion. Vor einer Aufnahme muss die dafür vorgesehene Information/Zustimmung im tatsächlichen Einsatz rechtlich passend umgesetzt werden. Cloud-KI oder externe Dispatch-/E-Mail-Dienste können Daten an die jeweils konfigurierten Anbieter übertragen; dafür sind die Verträge und Datenschutzhinweise des Betreibers maßgeblich.",AutoSize=true,MaximumSize=new(850,0),ForeColor=muted});
        var doc = Group("Dokumentation");
        // After saving, the page opens again so that the check above reflects the values just
        // stored.
        doc.Controls.Add(Actions(Button("Angaben speichern",()=>{Save();status.Text="Rechtliche Angaben gespeichert.";Navigate("Rechtliches");},true),Button("Rechtstext als TXT exportieren",ExportLegalText),Button("Datenordner öffnen",()=>Process.Start(new ProcessStartInfo(Program.DataDirectory){UseShellExecute=true})))); 
        doc.Controls.Add(new Label{Text="Der eingebaute Text dokumentiert die technischen Datenschutzfunktionen und Anbieterangaben der Software. Er ersetzt keine Prüfung deiner konkreten betrieblichen Datenverarbeitung, Auftragsverarbeiter oder branchenspezifischen Pflichten.",AutoSize=true,MaximumSize=new(850,0),ForeColor=muted});
    }
    /// <summary>
    /// Empty provider fields just leave blank parts in the text, such as ", ," in the address line.
    /// </summary>
    string CopyrightText() => $"© 2026 {edit.Legal.ProviderName} / {edit.Legal.OwnerName}. Alle Rechte vorbehalten.\nFL AnrufPilot · Version 1.10.22\nHersteller: {edit.Legal.ProviderName}, {edit.Legal.Street}, {edit.Legal.PostalCity}, {edit.Legal.Country}.";
    /// <summary>
    /// The privacy contact falls back to the business e-mail. The retention period shown is clamped
    /// to 1–365 days, so a stored 0 shows as 1 and 1000 as 365. If both contacts are empty, the
    /// text says no contact is entered yet.
    /// </summary>
    string PrivacySummary(){var contact=string.IsNullOrWhiteSpace(edit.Legal.PrivacyContact)?edit.Legal.Email:edit.Legal.PrivacyContact;return "FL AnrufPilot verarbeitet für den gewählten Funktionsumfang insbesondere Telefon-/CTI-Ereignisse, Rufnummern, Leitungs- und Zeitdaten sowie optional Kontakte, Gesprächsinhalte, Aufträge, Rückrufwünsche, E-Mail-Protokolle und Audioaufnahmen. Lokale Programm- und Betriebsdaten werden im Benutzerprofil gespeichert; sensible Konfigurations- und Programmdaten werden mit Windows-DPAPI an den Windows-Benutzer gebunden geschützt. "+$"Die Aufbewahrungsfrist für Verlaufsdaten ist in der Software einstellbar (aktuell {Math.Clamp(edit.RetentionDays,1,365)} Tage); Audioaufnahmen besitzen eine eigene Aufbewahrungsfrist. "+"Bei ausschließlich lokaler KI bleiben Sprach-/KI-Inhalte auf dem konfigurierten lokalen System. Bei aktivierten Cloud-, E-Mail-, Dispatch- oder Lizenzserver-Funktionen werden nur die für die jeweilige Funktion benötigten Daten an den konfigurierten Dienst übertragen. "+(string.IsNullOrWhiteSpace(contact)?"Ein Datenschutz-Kontakt ist noch nicht eingetragen.":"Datenschutz-Kontakt: "+contact+".");}
    /// <summary>
    /// Edits pending in grids are committed first so that the export matches the form. Cancelling
    /// the save dialog writes nothing, and optional lines appear only when their field is not
    /// blank. The file is written as UTF-8.
    /// </summary>
    void ExportLegalText(){CommitGrids();using var dialog=new SaveFileDialog{Filter="Textdatei (*.txt)|*.txt",FileName="FL-AnrufPilot-Rechtliches.txt"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;var text=new StringBuilder();text.AppendLine("FL AnrufPilot · Rechtliches / Datenschutz").AppendLine(new string('=',48)).AppendLine();text.AppendLine(CopyrightText()).AppendLine();text.AppendLine("ANBIETER").AppendLine($"{edit.Legal.ProviderName}\n{edit.Legal.OwnerName}\n{edit.Legal.Street}\n{edit.Legal.PostalCity}\n{edit.Legal.Country}");if(!string.IsNullOrWhiteSpace(edit.Legal.Email))text.AppendLine("E-Mail: "+edit.Legal.Email);if(!string.IsNullOrWhiteSpace(edit.Legal.Website))text.AppendLine("Web: "+edit.Legal.Website);if(!string.IsNullOrWhiteSpace(edit.Legal.VatId))text.AppendLine("USt-IdNr. / Wirtschafts-ID: "+edit.Legal.VatId);if(!string.IsNullOrWhiteSpace(edit.Legal.RegisterInfo))text.AppendLine("Register: "+edit.Legal.RegisterInfo);text.AppendLine().AppendLine("DATENSCHUTZ – TECHNISCHE PRODUKTINFORMATION").AppendLine(PrivacySummary()).AppendLine();text.AppendLine("Hinweis: Dieser Export beschreibt die Softwarekonfiguration. Für die konkrete betriebliche Datenschutzerklärung müssen insbesondere tatsächliche Zwecke, Rechtsgrundlagen, Empfänger/Auftragsverarbeiter, Löschfristen und Betroffeneninformationen des Betreibers geprüft und ergänzt werden.");File.WriteAllText(dialog.FileName,text.ToString(),Encoding.UTF8);status.Text="Rechtstext exportiert: "+dialog.FileName;}
    /// <summary>
    /// Scales a size given at 96 DPI to the current monitor, for example 10 at 144 DPI becomes 15.
    /// </summary>
    int Px(int value) => (int)Math.Round(value * DeviceDpi / 96.0);
}
