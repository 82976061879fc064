/*
 * Builds the CTI server settings page of the main form as a column of numbered groups. Checkboxes,
 * fields, number boxes and choices write straight into edit.CtiServer and edit.CtiMaintenance
 * through callbacks. Lines and client accounts are shown in grids that are bound to BindingLists
 * wrapping the configuration lists, so adding or removing rows changes those lists directly. Some
 * changes are pushed to a running server at once, through ApplyLiveCtiSettings,
 * TryApplyTapiWatchdogSettings or SetSeparateConnectedStatePerClient; the others stay in edit
 * until the Speichern button calls Save. The page is built from current state each time, so
 * actions that change the line list call Navigate("CTI Server") to rebuild it.
 */
using AnrufPilot.Core;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
#pragma warning disable WFO5001,CA1416
namespace AnrufPilot.Windows;

internal sealed partial class MainForm
{
    /// <summary>
    /// Assumes edit is already set, as the null-forgiving edit! below shows; every control reads
    /// its initial value from edit when the page is created.
    /// </summary>
    private void CtiServerPage()
    {
        // Runs before any control is built, so the SIP-derived lines already sit in
        // edit.CtiServer.Lines when the line grid later wraps that list.
        EnsureSipCtiLines();
        Title("CTI-Zentrale · direkt im FL AnrufPilot", "Der FL AnrufPilot IST der CTI-Server. Diese CTI-Zentrale läuft unabhängig von der KI-/SIP-Telefonie: Für reine Rufnummernsignalisierung muss oben 'Telefonie starten' NICHT eingeschaltet sein. Nur die CTI-Zentrale muss laufen.");
        FlowLayoutPanel basis = Group("1 · Automatisch erkennen und starten");
        basis.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(920, 0),
            ForeColor = muted,
            Text = "Für Auerswald: Original LAN-TAPI nur auf diesem Hauptrechner installieren. FL AnrufPilot prüft automatisch zuerst 64-Bit-TAPI und fällt bei Bedarf auf 32-Bit zurück. SIP-Leitungen der im AnrufPilot eingerichteten FRITZ!Boxen/Telefonanlagen können zusätzlich veröffentlicht werden. CallMonitor ist dafür nicht erforderlich."
        });
        // Kept in a field rather than a local, and the text only reflects whether
        // integratedCtiServer was non-null at the moment the page was built.
        integratedCtiState = new Label { AutoSize = true, ForeColor = accent, Text = integratedCtiServer == null ? "CTI-Zentrale gestoppt" : "CTI-Zentrale läuft" };
        basis.Controls.Add(integratedCtiState);
        // Detection is awaited before Navigate rebuilds the page, so the grids and labels are
        // created from the detected configuration and not from the old one.
        basis.Controls.Add(Actions(
            AsyncButton("Alles automatisch erkennen", async () => { await DetectCtiLinesAsync(); Navigate("CTI Server"); }, true),
            AsyncButton("CTI-Zentrale starten / Änderungen übernehmen", StartIntegratedCtiAsync, false),
            Button("CTI-Zentrale stoppen", StopIntegratedCti, false),
            Button("Speichern", () => { Save(); status.Text = "CTI-Einstellungen gespeichert"; }, false)));

        FlowLayoutPanel server = Group("2 · Server im AnrufPilot");
        // From here on edit is used without the null check, relying on the edit! dereference
        // above.
        server.Controls.Add(Check("CTI-Zentrale aktivieren", edit!.CtiServer.Enabled, v => edit.CtiServer.Enabled = v));
        server.Controls.Add(Field("Servername", edit.CtiServer.ServerName, v => edit.CtiServer.ServerName = v.Trim()));
        // The choice stores one of the three listed strings in DriverMode, while the detected
        // result is read separately from ResolvedDriverMode below.
        server.Controls.Add(Choice("Anlagen-TAPI", edit.CtiServer.DriverMode, ["Automatisch", "64-Bit", "32-Bit"], v => edit.CtiServer.DriverMode = v));
        server.Controls.Add(new Label
        {
            AutoSize = true,
            ForeColor = muted,
            Text = "Erkannt: " + (string.IsNullOrWhiteSpace(edit.CtiServer.ResolvedDriverMode) ? "noch nicht geprüft" : edit.CtiServer.ResolvedDriverMode)
        });
        // Both ports are limited to 1024–65535 and cast from the number box value to int; a
        // changed port only lands in edit here, with no live call.
        server.Controls.Add(Number("Client-Port", edit.CtiServer.Port, 1024, 65535, v => edit.CtiServer.Port = (int)v));
        server.Controls.Add(Number("Such-Port", edit.CtiServer.DiscoveryPort, 1024, 65535, v => edit.CtiServer.DiscoveryPort = (int)v));
        // Turning publication on or off calls EnsureSipCtiLines at once, so the line list in edit
        // is updated without waiting for a save.
        server.Controls.Add(Check("Eingerichtete SIP-Anlagen zusätzlich als Leitungen veröffentlichen", edit.CtiServer.PublishSipLines, v => { edit.CtiServer.PublishSipLines = v; EnsureSipCtiLines(); }));
        // Unlike most settings on this page, this one takes effect in three places at once: it is
        // stored in edit, applied to the server if one is running, and persisted on a schedule.
        server.Controls.Add(Check("Gesprächsstatus je Arbeitsplatz trennen (empfohlen)",
            edit.CtiMaintenance.SeparateConnectedStatePerClient,
            v =>
            {
                edit.CtiMaintenance.SeparateConnectedStatePerClient = v;
                // The null-conditional call makes this a no-op while the CTI centre is stopped;
                // the stored value is still kept for the next start.
                integratedCtiServer?.SetSeparateConnectedStatePerClient(v);
                ScheduleCtiSettingsPersist();
            }));
        server.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(920, 0),
            ForeColor = muted,
            Text = "Wofür ist das? Die CTI-Zentrale verteilt Anrufsignalisierung und Steuerbefehle an die Arbeitsplatz-Clients. Der Client-Port ist die verschlüsselte Verbindung der FL-Clients; der Such-Port dient nur dazu, dass Clients den AnrufPilot im LAN automatisch finden. Für normale Anwender sollten beide Vorgabewerte unverändert bleiben."
        });
        server.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(920, 0),
            ForeColor = muted,
            Text = "Bei aktivierter Arbeitsplatztrennung darf ein eingehender Ruf an mehreren PCs klingeln. Sobald eindeutig feststeht, welcher Arbeitsplatz den Ruf übernommen hat, erhält nur dieser Client den Status 'Verbunden'. Auf allen anderen FL-TAPI-Connectors wird der Ruf als 'anderweitig angenommen' sauber beendet. So glaubt Drittsoftware an einem anderen Arbeitsplatz nicht fälschlich, dort sei ebenfalls abgehoben worden."
        });
        // The fingerprint is derived from the configured certificate thumbprint through
        // CertificateIdentity.TryFingerprint, computed once at page build.
        server.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(920, 0), ForeColor = muted, Text = "TLS-Fingerprint: " + CertificateIdentity.TryFingerprint(edit.CtiServer.CertificateThumbprint) + " · Beim ersten Verbinden muss genau dieser Fingerprint am Client bestätigt werden." });

        FlowLayoutPanel callerNumbers = Group("2a · Rufnummernübermittlung an Arbeitsplätze");
        callerNumbers.Controls.Add(Check("Erste eingehende Anrufernummer bis Gesprächsende beibehalten (empfohlen)",
            edit.CtiServer.PreserveInitialIncomingCaller,
            v => edit.CtiServer.PreserveInitialIncomingCaller = v));
        // Between 0 and 9 leading characters can be removed. With 2 removed and prefix "0", an
        // incoming "49301234" would become "301234" and then "0301234", if the server applies the
        // removal before the prefix.
        callerNumbers.Controls.Add(Number("Server: Zeichen vorne entfernen",
            edit.CtiServer.IncomingRemoveLeading,
            0,
            9,
            v => edit.CtiServer.IncomingRemoveLeading = (int)v));
        // The prefix is trimmed before it is stored, so a typed " 0 " is saved as "0".
        callerNumbers.Controls.Add(Field("Server: Präfix davor (z. B. 0)",
            edit.CtiServer.IncomingAddPrefix,
            v => edit.CtiServer.IncomingAddPrefix = v.Trim()));
        callerNumbers.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(920, 0),
            ForeColor = muted,
            Text = "Empfehlung: Zuerst 'beibehalten' aktiv lassen. Die erste gültige externe Anrufernummer wird damit für Klingeln, Abheben und Gesprächsende identisch weitergegeben. Ein Präfix wird idempotent ergänzt – eine bereits vorhandene 0 wird nicht noch einmal davor gesetzt. Server-Regeln gelten für alle Clients; zusätzliche Arbeitsplatz-Regeln im FL CTI Client sind weiterhin möglich."
        });

        FlowLayoutPanel maintenance = Group("2b · TAPI-Watchdog und geplanter Neustart");
        // The watchdog switch and the stale-call settings below call TryApplyTapiWatchdogSettings,
        // so a running watchdog picks them up at once.
        maintenance.Controls.Add(Check("CTI/TAPI-Watchdog aktivieren (empfohlen)", edit.CtiMaintenance.WatchdogEnabled, v => { edit.CtiMaintenance.WatchdogEnabled = v; TryApplyTapiWatchdogSettings(); }));
        // The health interval (15–300 s) and the recovery cooldown (1–60 min) only change edit;
        // they do not call TryApplyTapiWatchdogSettings.
        maintenance.Controls.Add(Number("TAPI-Gesundheitsprüfung alle Sekunden", edit.CtiMaintenance.HealthIntervalSeconds, 15, 300, v => edit.CtiMaintenance.HealthIntervalSeconds = (int)v));
        maintenance.Controls.Add(Number("Wartezeit zwischen automatischen Reparaturversuchen (Minuten)", edit.CtiMaintenance.RecoveryCooldownMinutes, 1, 60, v => edit.CtiMaintenance.RecoveryCooldownMinutes = (int)v));
        maintenance.Controls.Add(Check("Hängende TAPI-Rufe automatisch auflegen und freigeben",
            edit.CtiMaintenance.AutoReleaseStaleTapiCalls,
            v => { edit.CtiMaintenance.AutoReleaseStaleTapiCalls = v; TryApplyTapiWatchdogSettings(); }));
        // The ringing and setup limits both range from 30 to 1800 seconds, while the disconnected
        // limit below ranges from only 5 to 300, since that state is expected to end quickly.
        maintenance.Controls.Add(Number("Klingeln ohne Zustandsänderung: automatisch freigeben nach Sekunden", edit.CtiMaintenance.StaleRingingSeconds, 30, 1800, v => { edit.CtiMaintenance.StaleRingingSeconds = (int)v; TryApplyTapiWatchdogSettings(); }));
        maintenance.Controls.Add(Number("Wählen/Verbindungsaufbau ohne Änderung: freigeben nach Sekunden", edit.CtiMaintenance.StaleSetupSeconds, 30, 1800, v => { edit.CtiMaintenance.StaleSetupSeconds = (int)v; TryApplyTapiWatchdogSettings(); }));
        maintenance.Controls.Add(Number("Getrennt ohne endgültiges IDLE: freigeben nach Sekunden", edit.CtiMaintenance.StaleDisconnectedSeconds, 5, 300, v => { edit.CtiMaintenance.StaleDisconnectedSeconds = (int)v; TryApplyTapiWatchdogSettings(); }));
        // 0 is the lower bound and, as the label says, means never disconnect. For example, a
        // value of 120 would allow two hours of connected time.
        maintenance.Controls.Add(Number("Maximale echte Gesprächsdauer (Minuten, 0 = niemals automatisch trennen)", edit.CtiMaintenance.MaxConnectedMinutes, 0, 1440, v => { edit.CtiMaintenance.MaxConnectedMinutes = (int)v; TryApplyTapiWatchdogSettings(); }));
        maintenance.Controls.Add(Number("Virtuelle Testanrufe automatisch beenden nach Sekunden", edit.CtiMaintenance.VirtualTestAutoEndSeconds, 10, 600, v => edit.CtiMaintenance.VirtualTestAutoEndSeconds = (int)v));
        // The transport watchdog switch and its two timeouts (5–60 s for call acknowledgement,
        // 30–300 s for a silent client) are only stored in edit here.
        maintenance.Controls.Add(Check("Server ↔ CTI-Client Transport automatisch prüfen und selbst reparieren",
            edit.CtiMaintenance.TransportWatchdogEnabled,
            v => edit.CtiMaintenance.TransportWatchdogEnabled = v));
        maintenance.Controls.Add(Number("Ruf ohne Client-Bestätigung: Verbindung reparieren nach Sekunden",
            edit.CtiMaintenance.TransportCallAckTimeoutSeconds, 5, 60, v => edit.CtiMaintenance.TransportCallAckTimeoutSeconds = (int)v));
        maintenance.Controls.Add(Number("Client ohne Lebenszeichen: Verbindung reparieren nach Sekunden",
            edit.CtiMaintenance.TransportStaleSeconds, 30, 300, v => edit.CtiMaintenance.TransportStaleSeconds = (int)v));
        maintenance.Controls.Add(Check("Geplanten Wartungs-Neustart aktivieren", edit.CtiMaintenance.ScheduledRestartEnabled, v => edit.CtiMaintenance.ScheduledRestartEnabled = v));
        // Days and time are stored as trimmed free text; this page does no format check on "Mo,Di"
        // lists or "HH:mm".
        maintenance.Controls.Add(Field("Wartungstage (z. B. Mo,Di,Mi,Do,Fr,Sa,So)", edit.CtiMaintenance.ScheduledRestartDays, v => edit.CtiMaintenance.ScheduledRestartDays = v.Trim()));
        maintenance.Controls.Add(Field("Wartungszeit (HH:mm)", edit.CtiMaintenance.ScheduledRestartTime, v => edit.CtiMaintenance.ScheduledRestartTime = v.Trim()));
        // Stores either "CTI/TAPI" or "Gesamtprogramm"; the skip-during-calls switch below is
        // labelled for the full-program restart.
        maintenance.Controls.Add(Choice("Neustartart", edit.CtiMaintenance.ScheduledRestartMode, ["CTI/TAPI", "Gesamtprogramm"], v => edit.CtiMaintenance.ScheduledRestartMode = v));
        maintenance.Controls.Add(Check("Gesamtprogramm bei laufenden KI/SIP-Gesprächen nicht neu starten", edit.CtiMaintenance.SkipFullRestartDuringCalls, v => edit.CtiMaintenance.SkipFullRestartDuringCalls = v));
        // The manual buttons call the same repair and restart routines directly, with "manuell"
        // passed as the reason for both restart calls.
        maintenance.Controls.Add(Actions(
            AsyncButton("CTI-Verbindungen prüfen + reparieren", CheckAndRepairCtiTransportAsync, true),
            Button("Alle CTI-Clients neu verbinden", ForceReconnectAllCtiClients),
            AsyncButton("Hängende TAPI-Rufe jetzt auflegen + freigeben", ReleaseAllTapiCallsAndRecoverAsync, true),
            AsyncButton("CTI/TAPI jetzt weich neu initialisieren", () => RestartCtiTapiAsync("manuell")),
            Button("Gesamtprogramm jetzt neu starten", () => RestartWholeApplication("manuell"))));
        maintenance.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(920, 0),
            ForeColor = muted,
            Text = "Der Watchdog verändert den bewährten eingehenden TAPI-Signalweg nicht. Zusätzlich prüft der Transport-Watchdog die verschlüsselte Server↔Client-Strecke aktiv. Antwortet ein scheinbar noch verbundener Client nicht mehr oder bestätigt einen Ruf nicht, wird nur diese Verbindung getrennt; der Client verbindet sich bei aktiviertem 'Automatisch verbinden' selbst neu. Noch aktive klingelnde/verbundene Rufe werden dem neu verbundenen Client erneut zugestellt. Der TAPI-Call-Watchdog arbeitet unabhängig davon weiter."
        });

        FlowLayoutPanel lines = Group("3 · Welche Leitungen darf FL AnrufPilot benutzen und verteilen?");
        lines.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(920, 0),
            ForeColor = muted,
            Text = "Grundregel: Ein eingehender Ruf wird zuerst signalisiert. Eine automatische Umleitung findet NUR statt, wenn du für diese Leitung ausdrücklich 'KI' oder 'Umleiten' als Standard bzw. als passende Zeitregel eingestellt hast. So bleibt Anruferkennung/Dispatch auf den Clients unabhängig von der KI nutzbar."
        });
        // The BindingList wraps edit.CtiServer.Lines instead of copying it, so a row removed
        // through lineRows also disappears from the configuration.
        BindingList<CtiLineRule> lineRows = new(edit.CtiServer.Lines);
        // Each pair maps a CtiLineRule property name to its German column header.
        DataGridView grid = Grid(lineRows,
            ("Enabled", "An"), ("Source", "Quelle"), ("DeviceId", "TAPI-ID"), ("Name", "Leitung"),
            ("DefaultIncomingMode", "Standard bei Anruf"), ("DefaultForwardTarget", "Standard-Ziel"),
            ("AllowedClients", "Arbeitsplätze"), ("AllowTakeover", "Übernehmen"), ("AllowDial", "Wählen"),
            ("AllowAnswer", "Annehmen"), ("AllowHangup", "Auflegen"));
        grid.Height = 300;
        // Grid wraps what it is given in a BindingList of its own; bound to lineRows itself, removals show at once.
        grid.DataSource = lineRows;
        // The grid is registered under the key "server-lines" with default widths. The keys are
        // the same property names used for the columns above.
        EnableCtiGridPersistence(grid, "server-lines", new Dictionary<string, int>
        {
            ["Enabled"] = 65,
            ["Source"] = 80,
            ["DeviceId"] = 75,
            ["Name"] = 180,
            ["DefaultIncomingMode"] = 130,
            ["DefaultForwardTarget"] = 120,
            ["AllowedClients"] = 220,
            ["AllowTakeover"] = 90,
            ["AllowDial"] = 80,
            ["AllowAnswer"] = 90,
            ["AllowHangup"] = 90
        });
        // Commits a checkbox edit as soon as the cell becomes dirty. Without this, a DataGridView
        // raises CellValueChanged for a checkbox only after the cell loses focus, so the live
        // update below would lag one click behind.
        grid.CurrentCellDirtyStateChanged += (_, _) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        grid.CellValueChanged += (_, e) =>
        {
            // Negative indices come from header cells and carry no data property.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string propertyName = grid.Columns[e.ColumnIndex].DataPropertyName;
            // Only the on/off switch and the four permission columns are pushed live; edits to the
            // name, mode, target or client columns wait for an explicit apply or save.
            if (propertyName is "Enabled" or "AllowTakeover" or "AllowDial" or "AllowAnswer" or "AllowHangup")
                ApplyLiveCtiSettings();
        };
        lines.Controls.Add(grid);
        lines.Controls.Add(Actions(
            Button("Verhalten & Zeiten", () =>
            {
                // Without a selected bound row, the action stops with an exception whose message
                // asks the user to select a line first.
                if (grid.CurrentRow?.DataBoundItem is not CtiLineRule line) throw new InvalidOperationException("Zuerst eine Leitung auswählen.");
                ConfigureRoutingForLine(line);
                // The dialog changes the CtiLineRule in place, and Refresh redraws the grid so the
                // changed values become visible.
                grid.Refresh();
            }, true),
            Button("Arbeitsplätze auswählen", () =>
            {
                if (grid.CurrentRow?.DataBoundItem is not CtiLineRule line) throw new InvalidOperationException("Zuerst eine Leitung auswählen.");
                SelectClientsForLine(line);
                grid.Refresh();
            }),
            Button("Virtuellen Testanruf senden", () =>
            {
                // EndEdit commits a cell that is still being edited, so the test call uses the
                // row's current values, not the ones from before the edit.
                grid.EndEdit();
                if (grid.CurrentRow?.DataBoundItem is not CtiLineRule line) throw new InvalidOperationException("Zuerst eine Leitung auswählen.");
                StartVirtualCtiCall(line);
            }),
            Button("Eingehenden TAPI-Ruf emulieren", () =>
            {
                grid.EndEdit();
                if (grid.CurrentRow?.DataBoundItem is not CtiLineRule line) throw new InvalidOperationException("Zuerst eine Leitung auswählen.");
                EmulateIncomingTapiEvent(line);
            }),
            Button("Windows-Dialer · Auerswald prüfen", OpenWindowsDialer),
            Button("Live-TAPI-Rohmonitor", OpenTapiRawMonitor, true),
            Button("Letzten Testanruf beenden", EndLastVirtualCtiCall),
            Button("SIP-Leitungen aktualisieren", () => { EnsureSipCtiLines(); Navigate("CTI Server"); }),
            Button("Markierte Leitung entfernen", () =>
            {
                // Only rows whose Source is exactly "TAPI" are removed; SIP rows and a missing
                // selection are ignored without a message.
                if (grid.CurrentRow?.DataBoundItem is CtiLineRule line && line.Source == "TAPI")
                {
                    lineRows.Remove(line);
                    // Applied right after the removal, so a running server stops serving the line
                    // without waiting for Save.
                    ApplyLiveCtiSettings();
                }
            })));
        lines.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(920, 0),
            ForeColor = muted,
            Text = "Vier Prüfstufen: 'Virtuellen Testanruf senden' prüft Server → Client → FL Connector → Drittsoftware. 'Eingehenden TAPI-Ruf emulieren' prüft zusätzlich unsere Server-Eingangsverarbeitung. 'Live-TAPI-Rohmonitor' öffnet Windows-TAPI unabhängig vom AnrufPilot und zeigt echte LINE_APPNEWCALL/LINE_CALLSTATE-Ereignisse des Hersteller-TSP. Der Windows-Dialer ist die zusätzliche Hersteller-Gegenprobe. So lässt sich die Fehlerstelle eindeutig eingrenzen, ohne den funktionierenden Weitergabepfad zu verändern."
        });

        FlowLayoutPanel clients = Group("4 · Arbeitsplätze / Clients");
        clients.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(920, 0), ForeColor = muted, Text = "Jeder Arbeitsplatz erhält einen eigenen Kopplungscode. Auf dem Client installiert der Client-Installer zusätzlich den 'FL Client TAPI-Konnektor'. Dadurch sehen auch andere Windows-TAPI-Programme die vom AnrufPilot freigegebenen Leitungen." });
        // Same write-through wrapping as for lines, here over edit.CtiServer.Clients.
        BindingList<CtiClientAccount> clientRows = new(edit.CtiServer.Clients);
        DataGridView clientGrid = Grid(clientRows, ("Enabled", "An"), ("Name", "Arbeitsplatz"), ("FixedExtension", "Nebenstelle"));
        clientGrid.Height = 180;
        clientGrid.DataSource = clientRows;
        EnableCtiGridPersistence(clientGrid, "server-clients", new Dictionary<string, int>
        {
            ["Enabled"] = 65,
            ["Name"] = 260,
            ["FixedExtension"] = 130
        });
        clients.Controls.Add(clientGrid);
        clients.Controls.Add(Actions(
            Button("Arbeitsplatz hinzufügen", () =>
            {
                // The default name uses the count before the add, so with two accounts the new one
                // is named "Arbeitsplatz 3". The token is 24 random bytes in hex, which gives 48
                // characters.
                clientRows.Add(new CtiClientAccount
                {
                    Name = "Arbeitsplatz " + (edit.CtiServer.Clients.Count + 1),
                    Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24))
                });
                // Pushed live so a running server knows the new account and its token right away.
                ApplyLiveCtiSettings();
            }),
            Button("Leitungen für Arbeitsplatz", () =>
            {
                clientGrid.EndEdit();
                // The dialog receives the bound CtiClientAccount itself, so line choices made
                // there change that object in edit directly.
                if (clientGrid.CurrentRow?.DataBoundItem is not CtiClientAccount client) throw new InvalidOperationException("Arbeitsplatz auswählen.");
                SelectLinesForClient(client);
            }),
            Button("Zuordnungsmatrix · alle Arbeitsplätze", () =>
            {
                clientGrid.EndEdit();
                ConfigureClientLineMatrix();
            }, true),
            Button("Testanruf für Arbeitsplatz", () =>
            {
                clientGrid.EndEdit();
                if (clientGrid.CurrentRow?.DataBoundItem is not CtiClientAccount client) throw new InvalidOperationException("Arbeitsplatz auswählen.");
                StartVirtualCtiCallForClient(client);
            }),
            Button("Kopplungscode kopieren", () =>
            {
                clientGrid.EndEdit();
                if (clientGrid.CurrentRow?.DataBoundItem is not CtiClientAccount client) throw new InvalidOperationException("Arbeitsplatz auswählen.");
                // A token shorter than 32 characters is replaced by a fresh 48-character one
                // before the code is built, so the copied code never carries the short token.
                if (client.Token.Length < 32) client.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                // Applying first means the running server already accepts the token by the time
                // the code reaches the clipboard, as the status text says.
                ApplyLiveCtiSettings();
                // CtiPairingCode.Create is given the whole account, so the code depends on its
                // current token and other fields at the moment of copying.
                Clipboard.SetText(CtiPairingCode.Create(client));
                status.Text = "Kopplungscode kopiert und sofort für die laufende CTI-Zentrale übernommen";
            }),
            Button("Arbeitsplatz löschen", () =>
            {
                // Removing the row also removes the account from edit.CtiServer.Clients through
                // the wrapped list, and the live apply drops it from a running server.
                if (clientGrid.CurrentRow?.DataBoundItem is CtiClientAccount client) { clientRows.Remove(client); ApplyLiveCtiSettings(); }
            })));
        clients.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(920, 0), ForeColor = muted, Text = "Tipp: Mit 'Leitungen für Arbeitsplatz' legst du pro PC exakt fest, welche Anlagenleitungen dort erscheinen. Für reine Rufnummernanzeige reicht Signalisieren. Die interne Nebenstelle wird nur für Übernahme/Weiterleitung eines Gesprächs benötigt." });

        FlowLayoutPanel online = Group("5 · Verbundene Clients");
        // Bound to the integratedCtiClients field and not to a configuration list; the grid is
        // read-only and only shows what that collection currently holds.
        DataGridView onlineGrid = Grid(integratedCtiClients, ("Name", "Arbeitsplatz"), ("Extension", "Nebenstelle"), ("RemoteAddress", "IP"), ("Connected", "Verbunden seit"));
        onlineGrid.ReadOnly = true;
        onlineGrid.DataSource = integratedCtiClients;
        onlineGrid.Height = 150;
        EnableCtiGridPersistence(onlineGrid, "server-online", new Dictionary<string, int>
        {
            ["Name"] = 220,
            ["Extension"] = 120,
            ["RemoteAddress"] = 170,
            ["Connected"] = 210
        });
        online.Controls.Add(onlineGrid);
        string logHistory;
        // The history is read under ctiLogHistoryGate, so the join works on a list that the lock
        // holders do not change during the read.
        lock (ctiLogHistoryGate)
            logHistory = ctiLogHistory.Count == 0
                ? (integratedCtiServer == null ? "CTI-Zentrale noch nicht gestartet." : "CTI-Zentrale läuft.")
                : string.Join(Environment.NewLine, ctiLogHistory) + Environment.NewLine;
        FlowLayoutPanel diagnostics = Group("Diagnose");
        // Stored in the integratedCtiLog field; the text box starts with the snapshot taken above.
        integratedCtiLog = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Height = 160,
            Dock = DockStyle.Top,
            Text = logHistory
        };
        diagnostics.Controls.Add(integratedCtiLog);
    }
}
