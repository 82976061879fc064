/*
 * Builds the form's telephony pages and a few helper types. The live monitor binds a connection
 * grid and a call grid to copies of the phone service's current lists. The settings section ties
 * each field of the primary and additional connections to the edit settings object through setter
 * callbacks. A device picked in a discovery grid can be copied into the primary connection or into
 * a new additional one, or opened in the browser. Adding, deleting or adopting a connection throws
 * while telephony is running. Simulation implements ICall for a local test that plays
 * announcements on the sound card and reads keys from a modal dialog.
 */
using System.Diagnostics;
using System.Media;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

internal sealed partial class MainForm : Form
{
    private void LiveMonitor()
    {
        Title(
            "Live-Monitor",
            "Hier sehen Sie sofort, was an den angebundenen Leitungen passiert – eingehend, ausgehend, verbunden und beendet. CTI/TAPI und SIP sind die Hauptquellen; die FRITZ!Box-Live-Anzeige ist nur eine optionale Zusatzfunktion.");

        var summaryGroup = Group("Anlagenstatus");
        // The label is stored in a field so that other code can change the status text without
        // rebuilding the page; a MaximumSize height of zero with AutoSize lets the text wrap at
        // 950 pixels and grow downward.
        monitorSummary = new Label { AutoSize = true, Font = new Font("Segoe UI", 10F), MaximumSize = new Size(950, 0) };
        summaryGroup.Controls.Add(monitorSummary);

        // ToList hands the grid a list copied from the sequence at this moment, so later changes
        // to the connections show only after the page is rebuilt or refreshed; each tuple maps a
        // property name to a German column header.
        connectionGrid = Grid(phones.Connections.ToList(), ("Name", "Anlage"), ("Server", "SIP-Server"),
            ("SipStatus", "SIP / Assistent"), ("MonitorStatus", "Live-Anzeige"), ("ActiveCalls", "Assistent aktiv"));
        connectionGrid.ReadOnly = true;
        connectionGrid.Height = 180;
        Add(connectionGrid);
        Add(Actions(
            Button("Telefonie starten / neu verbinden", () => { if (running) Stop(); Run(Start); }, true),
            Button("Einrichtung", () => Navigate("Einrichtung")), Button("Anschluss-Assistent", () => Navigate("Anschluss-Assistent")),
            Button("Aktualisieren", RefreshLive)));

        var livePanel = Group("Aktuelle und letzte Anrufe");
        livePanel.Controls.Add(new Label
        {
            Text = "Aktive Gespräche stehen oben. Bei Anlagen-TAPI sieht der AnrufPilot auch freigegebene Leitungen, die an andere Arbeitsplätze verteilt werden. SIP-Gespräche des KI-Assistenten erscheinen ebenfalls hier.",
            AutoSize = true, ForeColor = muted, MaximumSize = new Size(900, 0)
        });
        // Like the connection grid, this grid is bound to a copy of the live calls and shows
        // nothing new until it is refreshed.
        monitorGrid = Grid(phones.LiveCalls.ToList(), ("Started", "Beginn"), ("Connection", "Anlage"),
            ("Direction", "Richtung"), ("RemoteNumber", "Gegenstelle"), ("CallerName", "Name"),
            ("LocalNumber", "Eigene Rufnummer"), ("State", "Status"), ("Duration", "Dauer"), ("Source", "Quelle"));
        monitorGrid.ReadOnly = true;
        monitorGrid.Height = 390;
        Add(monitorGrid);
        Note("FRITZ!Box-CallMonitor ist optional und standardmäßig nicht erforderlich. Für die KI genügt eine eigene SIP-Nebenstelle. Für zentrale Leitungsüberwachung und Client-Verteilung wird – sofern die Anlage es anbietet – TAPI/CTI verwendet.");
    }

    private void AddTelephonyConnectionSettings()
    {
        var primary = Group("Anlage 1 · Hauptanschluss");
        // Every editor writes straight into the edit object through its callback; names and hosts
        // are trimmed, but the SIP passwords further down are stored exactly as typed.
        primary.Controls.Add(Field("Bezeichnung", edit.PrimaryConnectionName, v => { edit.PrimaryConnectionName = v.Trim(); }));
        primary.Controls.Add(Choice("Anlagentyp", edit.PrimaryConnectionType,
            ["Automatisch", "Auerswald / TAPI", "FRITZ!Box", "Speedport", "SIP-Telefonanlage", "ISDN/Analog über TAPI/Gateway", "Sonstige TAPI"], v => { edit.PrimaryConnectionType = v; }));
        primary.Controls.Add(new Label { Text = "Auerswald/Sonstige TAPI: Original-Herstellertreiber nur auf diesem Hauptrechner, Leitungen danach in der CTI-Zentrale auswählen. FRITZ!Box/Speedport/SIP: möglichst eigene SIP-Nebenstelle verwenden. ISDN/Analog benötigt einen Hersteller-TAPI-Treiber oder ein SIP-Gateway.", AutoSize = true, ForeColor = muted, MaximumSize = new Size(850, 0) });
        primary.Controls.Add(Check("Optionale FRITZ!Box-Zusatzanzeige (CallMonitor) verwenden", edit.FritzMonitor.Enabled, v => { edit.FritzMonitor.Enabled = v; }));
        primary.Controls.Add(Field("FRITZ!Box Host / IP", edit.FritzMonitor.Host, v => { edit.FritzMonitor.Host = v.Trim(); }));
        // The port editor is limited to 1–65535 and its decimal value is cast to int before it is
        // stored.
        primary.Controls.Add(Number("CallMonitor-Port", edit.FritzMonitor.Port, 1, 65535, v => { edit.FritzMonitor.Port = (int)v; }));
        primary.Controls.Add(Actions(
            Button("SIP-Server als FRITZ!Box übernehmen", () => { edit.FritzMonitor.Host = edit.Sip.Server; Navigate("Einrichtung"); }),
            Button("Live-Monitor öffnen", () => Navigate("Live-Monitor"))));
        primary.Controls.Add(new Label { Text = "Nur verwenden, wenn die FRITZ!Box-Zusatzanzeige ausdrücklich gewünscht ist. Sie ist für KI-Annahme, SIP und die FL-CTI-Zentrale nicht erforderlich.", AutoSize = true, ForeColor = muted, MaximumSize = new Size(850, 0) });

        var additional = Group("Weitere Telefonanlagen / FRITZ!Boxen");
        additional.Controls.Add(new Label
        {
            Text = "Jede weitere Anlage arbeitet mit eigener SIP-Nebenstelle und eigenem lokalen SIP-Port. So können zwei FRITZ!Boxen oder zwei andere SIP-Anlagen parallel am selben PC laufen. Bei mehreren FRITZ!Boxen bitte die jeweilige feste IP-Adresse verwenden statt zweimal 'fritz.box'. Der PC muss beide IP-Netze erreichen können.",
            AutoSize = true, ForeColor = muted, MaximumSize = new Size(850, 0)
        });
        additional.Controls.Add(Button("Weitere Anlage hinzufügen", () =>
        {
            // A connection cannot be added while telephony runs; the exception carries the message
            // for the user.
            if (running) throw new InvalidOperationException("Telefonie zuerst stoppen.");
            // Local SIP ports are picked by starting at 5074 and stepping by two past every port
            // already taken by the primary or an additional connection. For example, if the
            // primary uses 5060 and the additional connections use 5074 and 5076, the new one gets
            // 5078. Stepping by two means every candidate is even.
            var nextPort = 5074;
            var used = edit.AdditionalConnections.Select(x => x.Sip.LocalPort).Append(edit.Sip.LocalPort).ToHashSet();
            while (used.Contains(nextPort)) nextPort += 2;
            edit.AdditionalConnections.Add(new PhoneConnectionSettings
            {
                Name = $"Anlage {edit.AdditionalConnections.Count + 2}", Type = "SIP-Telefonanlage",
                Sip = new SipSettings { Profile = "Allgemein SIP", LocalPort = nextPort, Register = true, MaxConcurrentCalls = 2 }
            });
            // Navigating to the setup page again makes the new connection's group appear, since
            // the groups are built only in the loop below.
            Navigate("Einrichtung");
        }, true));

        foreach (var connection in edit.AdditionalConnections.ToList())
        {
            var boxGroup = Group(connection.Name);
            boxGroup.Controls.Add(Check("Anlage aktiv", connection.Enabled, v => { connection.Enabled = v; }));
            boxGroup.Controls.Add(Field("Bezeichnung", connection.Name, v => { connection.Name = v.Trim(); }));
            boxGroup.Controls.Add(Choice("Anlagentyp", connection.Type,
                ["Automatisch", "Auerswald / TAPI", "FRITZ!Box", "Speedport", "SIP-Telefonanlage", "ISDN/Analog über TAPI/Gateway", "Sonstige TAPI"], v => { connection.Type = v; }));
            boxGroup.Controls.Add(Check("SIP / Assistent für diese Anlage aktiv", connection.SipEnabled, v => { connection.SipEnabled = v; }));
            // Choosing the "FRITZ!Box direkt" profile also sets bridge transfer and registration.
            // An empty SIP server is filled from the CallMonitor host, while a server that is
            // already entered is kept.
            boxGroup.Controls.Add(Choice("Profil", connection.Sip.Profile, PhoneProfiles.Names, v =>
            {
                connection.Sip.Profile = v;
                if (v == "FRITZ!Box direkt")
                {
                    connection.Sip.TransferMethod = "Brücke";
                    connection.Sip.Register = true;
                    if (string.IsNullOrWhiteSpace(connection.Sip.Server)) connection.Sip.Server = connection.FritzMonitor.Host;
                }
            }));
            boxGroup.Controls.Add(Field("Anlagen-IP / SIP-Server", connection.Sip.Server, v => { connection.Sip.Server = v.Trim(); }));
            boxGroup.Controls.Add(Field("SIP-Benutzer / Nebenstelle", connection.Sip.User, v => { connection.Sip.User = v.Trim(); }));
            boxGroup.Controls.Add(Field("SIP-Passwort", connection.Sip.Password, v => { connection.Sip.Password = v; }, secret: true));
            // Local SIP ports are limited to 1024–65535 and concurrent calls to 1–8.
            boxGroup.Controls.Add(Number("Lokaler SIP-Port (UDP)", connection.Sip.LocalPort, 1024, 65535, v => { connection.Sip.LocalPort = (int)v; }));
            boxGroup.Controls.Add(Number("Gleichzeitige Anrufe", connection.Sip.MaxConcurrentCalls, 1, 8, v => { connection.Sip.MaxConcurrentCalls = (int)v; }));
            boxGroup.Controls.Add(Choice("Weiterleitung", connection.Sip.TransferMethod, ["REFER", "Brücke"], v => { connection.Sip.TransferMethod = v; }));
            boxGroup.Controls.Add(Check("Optionale FRITZ!Box-Zusatzanzeige (CallMonitor) verwenden", connection.FritzMonitor.Enabled, v => { connection.FritzMonitor.Enabled = v; }));
            boxGroup.Controls.Add(Field("FRITZ!Box Host / IP", connection.FritzMonitor.Host, v => { connection.FritzMonitor.Host = v.Trim(); }));
            boxGroup.Controls.Add(Number("CallMonitor-Port", connection.FritzMonitor.Port, 1, 65535, v => { connection.FritzMonitor.Port = (int)v; }));
            boxGroup.Controls.Add(Actions(
                Button("SIP-Server als Monitor-IP übernehmen", () => { connection.FritzMonitor.Host = connection.Sip.Server; Navigate("Einrichtung"); }),
                Button("Diese Anlage löschen", () =>
                {
                    if (running) throw new InvalidOperationException("Telefonie zuerst stoppen.");
                    edit.AdditionalConnections.Remove(connection);
                    Navigate("Einrichtung");
                })));
        }
    }

    private void UseDiscovered(DataGridView grid, bool additional)
    {
        // The selected row must be bound to a DiscoveredPhoneSystem; with no row selected or a
        // different bound type, the method throws before it changes any setting.
        if (grid.CurrentRow?.DataBoundItem is not DiscoveredPhoneSystem system)
            throw new InvalidOperationException("Bitte zuerst ein gefundenes Gerät auswählen.");
        if (running) throw new InvalidOperationException("Telefonie zuerst stoppen, dann die gefundene Anlage übernehmen.");

        if (!additional)
        {
            edit.PrimaryConnectionName = system.Name;
            // The type is chosen in order. A Kind containing "FRITZ" in any letter case gives
            // "FRITZ!Box". Otherwise a Vendor equal to "Auerswald", ignoring case, gives
            // "Auerswald / TAPI". Everything else becomes "SIP-Telefonanlage".
            edit.PrimaryConnectionType = system.Kind.Contains("FRITZ", StringComparison.OrdinalIgnoreCase)
                ? "FRITZ!Box"
                : system.Vendor.Equals("Auerswald", StringComparison.OrdinalIgnoreCase) ? "Auerswald / TAPI" : "SIP-Telefonanlage";
            // Only server, profile and a few SIP options are overwritten; the primary connection
            // keeps its SIP user, password and local port.
            edit.Sip.Server = system.Host;
            edit.Sip.Profile = system.Kind.Contains("FRITZ", StringComparison.OrdinalIgnoreCase)
                ? "FRITZ!Box direkt"
                : "Allgemein SIP";
            if (edit.Sip.Profile == "FRITZ!Box direkt")
            {
                edit.Sip.TransferMethod = "Brücke";
                edit.Sip.Register = true;
                // The concurrent call count is raised to at least one and otherwise left as it
                // was.
                edit.Sip.MaxConcurrentCalls = Math.Max(1, edit.Sip.MaxConcurrentCalls);
            }
            // The CallMonitor host and port 1012 are filled in but left disabled, so turning the
            // optional display on later only needs the checkbox.
            edit.FritzMonitor.Host = system.Host;
            edit.FritzMonitor.Port = 1012;
            edit.FritzMonitor.Enabled = false;
            status.Text = "Anlage 1 übernommen. Jetzt nur noch SIP-Benutzer und SIP-Passwort der internen Nebenstelle eintragen.";
        }
        else
        {
            // Uses the same free-port search as the add button: start at 5074 and step by two past
            // the ports in use.
            var nextPort = 5074;
            var usedPorts = edit.AdditionalConnections.Select(x => x.Sip.LocalPort).Append(edit.Sip.LocalPort).ToHashSet();
            while (usedPorts.Contains(nextPort)) nextPort += 2;
            var fritz = system.Kind.Contains("FRITZ", StringComparison.OrdinalIgnoreCase);
            var device = new PhoneConnectionSettings
            {
                Name = $"{system.Name} {edit.AdditionalConnections.Count + 2}",
                Type = fritz ? "FRITZ!Box" : system.Vendor.Equals("Auerswald", StringComparison.OrdinalIgnoreCase) ? "Auerswald / TAPI" : "SIP-Telefonanlage",
                SipEnabled = true,
                Sip = new SipSettings
                {
                    Profile = fritz ? "FRITZ!Box direkt" : "Allgemein SIP",
                    Server = system.Host, LocalPort = nextPort, Register = true,
                    TransferMethod = fritz ? "Brücke" : "REFER", MaxConcurrentCalls = 2
                },
                FritzMonitor = new FritzMonitorSettings { Enabled = false, Host = system.Host, Port = 1012 }
            };
            edit.AdditionalConnections.Add(device);
            status.Text = "Weitere Anlage übernommen. Für diese Anlage jetzt eine eigene SIP-Nebenstelle mit eigenen Zugangsdaten eintragen.";
        }
        Navigate("Einrichtung");
    }

    private void OpenDiscovered(DataGridView grid)
    {
        if (grid.CurrentRow?.DataBoundItem is not DiscoveredPhoneSystem system)
            throw new InvalidOperationException("Bitte zuerst ein gefundenes Gerät auswählen.");
        // UseShellExecute makes Windows open the host's http address with the default handler,
        // usually the browser; the host string is used as it stands.
        Process.Start(new ProcessStartInfo("http://" + system.Host) { UseShellExecute = true });
    }

    private static readonly string[] SimpleLanguages = ["Deutsch", "Englisch", "Niederländisch", "Französisch", "Polnisch", "Türkisch", "Spanisch", "Italienisch", "Portugiesisch"];

    private void ShowIntegratedCtiRunning()
    {
        // The label exists only after its page has been built, so before that the call does
        // nothing.
        if (integratedCtiState is not null) integratedCtiState.Text = "CTI-Zentrale läuft · TAPI überwacht";
    }

    private sealed class ConversationView
    {
        public DateTimeOffset Started { get; set; }
        public string Caller { get; set; } = "";
        public string Connection { get; set; } = "";
        public string State { get; set; } = "";
        public string Summary { get; set; } = "";
        public string Fields { get; set; } = "";
        public string Actions { get; set; } = "";
        public string Mail { get; set; } = "";
        public string Id { get; set; } = "";
    }
    private sealed class GridColumnLayout
    {
        public int DisplayIndex { get; set; }
        /// <summary>
        /// A layout created without saved values starts visible and 100 pixels wide.
        /// </summary>
        public int Width { get; set; } = 100;
        public bool Visible { get; set; } = true;
    }
    private sealed record ClientLineChoice(CtiLineRule Line, string Text)
    {
        /// <summary>
        /// List controls that show items through ToString display the line's text rather than the
        /// record's generated text.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// Stands in for a real call during a local test; numbers are never dialled and hanging up does
    /// nothing.
    /// </summary>
    private sealed class Simulation(MainForm owner, AnnouncementService speech, Settings settings) : ICall
    {
        public string Id => "LOCAL-TEST";
        public string Caller => "Lokaler Test";
        public async Task PlayAsync(Announcement a, CancellationToken ct)
        {
            // PCMU audio has one byte per sample at 8000 samples per second, so the wait below
            // lasts as long as the audio. For example, 16000 bytes give 2 seconds.
            var audio = await speech.GetPcmuAsync(a, settings, ct);
            using var player = new SoundPlayer(new MemoryStream(WaveAudio.ToWave(audio)));
            // SoundPlayer.Play returns at once and plays on another thread, so the delay keeps the
            // call open until the sound ends. Cancelling makes the delay throw, and using still
            // disposes the player.
            player.Play(); await Task.Delay(TimeSpan.FromSeconds(audio.Length / 8000d), ct); player.Stop();
        }
        public void ClearDigits() { }
        public Task<char?> WaitDigitAsync(TimeSpan timeout, CancellationToken ct)
        {
            // The result stays null if the dialog is closed without a key being pressed.
            char? digit = null;
            using var pad = new Form { Text = "Lokaler Test – Taste wählen", Size = new Size(400, 220), StartPosition = FormStartPosition.CenterParent };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20) };
            pad.Controls.Add(panel); const string keys = "123456789*0#";
            foreach (var key in keys)
            {
                var button = new Button { Text = key.ToString(), Size = new Size(65, 38) };
                // Each pass of foreach gets its own key variable, so every button records its own
                // character before it closes the pad.
                button.Click += (_, _) => { digit = key; pad.Close(); };
                panel.Controls.Add(button);
            }
            // ShowDialog blocks the UI thread until the pad closes, so the returned task has
            // always finished already.
            pad.ShowDialog(owner);
            return Task.FromResult(digit);
        }
        public Task<bool> TransferAsync(string phone, CancellationToken ct)
        { MessageBox.Show(owner, "Im echten Gespräch würde jetzt an " + phone + " weitergeleitet. Es wird keine Telefonnummer gewählt.", "Lokaler Test"); return Task.FromResult(true); }
        public Task RunAiAsync(CancellationToken ct) { MessageBox.Show(owner, "Hier startet im echten Anruf der Sprachassistent. Für einen Live-Test werden SIP-Verbindung und API-Zugang benötigt.", "Lokaler Test"); return Task.CompletedTask; }
        public void Hangup() { }
    }
}
