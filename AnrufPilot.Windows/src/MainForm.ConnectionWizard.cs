/*
 * Lays out the connection wizard as three numbered groups whose buttons call helpers elsewhere in
 * MainForm. A CheckScope instance carries the form and the result text box, so its
 * DetectLinesAsync and RunChecksAsync handlers can work with this page. The discovery grid starts
 * empty; both search buttons hand the same grid to DiscoverPhoneSystems, the thorough scan passing
 * true. The take-over, guide and web-interface buttons then read from that grid.
 */
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// The "Anschluss-Assistent" page: find a phone system, take it over, show its setup guide, run every check
/// (the bodies in CheckScope) and copy the report; and the "Verbindung prüfen" dialog.
/// </summary>
internal sealed partial class MainForm
{
    private sealed partial class CheckScope
    {
        internal MainForm owner = null!;
        /// <summary>
        /// Both fields are assigned while ConnectionWizard builds the page, owner when scope is
        /// created and result in the third group. Button clicks come only after that, so the
        /// handlers find both set.
        /// </summary>
        internal TextBox result = null!;
    }

    private void ConnectionWizard()
    {
        Title("Anschluss-Assistent", "Telefonanlage oder FRITZ!Box finden, als Anlage übernehmen, die Einrichtungsschritte anzeigen und danach alles in einem Durchgang prüfen.");
        var find = Group("1 · Telefonanlage finden");
        // Bound to an empty list; only a discovery run fills it.
        var grid = Grid(new List<DiscoveredPhoneSystem>(), ("Name", "Gerät"), ("Host", "Adresse"), ("Kind", "Art"), ("Vendor", "Hersteller"), ("CallMonitorOpen", "CallMonitor"), ("Tr064Reachable", "TR-064"), ("SipReachable", "SIP"), ("Detail", "Details"));
        grid.ReadOnly = true; grid.Height = 220;
        find.Controls.Add(Actions(
            AsyncButton("FRITZ!Box / bekannte Anlagen suchen", () => DiscoverPhoneSystems(grid, false), true),
            AsyncButton("Lokales Netz gründlich durchsuchen", () => DiscoverPhoneSystems(grid, true))));
        find.Controls.Add(grid);
        find.Controls.Add(Actions(
            Button("Als Anlage 1 übernehmen", () => UseDiscovered(grid, false), true),
            Button("Als weitere Anlage übernehmen", () => UseDiscovered(grid, true)),
            Button("Einrichtungsanleitung", () => ShowSetupGuide(grid)),
            Button("Weboberfläche öffnen", () => OpenDiscovered(grid))));
        var setup = Group("2 · Zugang, Ablauf und Leitungen");
        var scope = new CheckScope { owner = this };
        setup.Controls.Add(Actions(
            Button("Anleitung für das Profil", ShowProfileHelp),
            Button("Verbindung prüfen", ShowConnectionDiagnostics, true),
            Button("Direkte SIP-Anrufe mit KI starten", StartDirectSipWithAssistant),
            AsyncButton("TAPI/SIP-Leitungen erkennen", scope.DetectLinesAsync),
            Button("Einrichtung öffnen", () => Navigate("Einrichtung"))));
        var checks = Group("3 · Alles prüfen");
        scope.result = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 260, Text = "Noch nicht geprüft." };
        checks.Controls.Add(Actions(AsyncButton("Alles prüfen", scope.RunChecksAsync, true), Button("Bericht kopieren", () => CopyDiagnostics(scope.result))));
        checks.Controls.Add(scope.result);
        Note("Die Suche fragt den CallMonitor-Port 1012, die TR-064-Beschreibung und SIP OPTIONS im lokalen Netz ab. Eine IP-Adresse kann jederzeit auch von Hand unter Einrichtung eingetragen werden.");
    }

    private void ShowConnectionDiagnostics()
    {
        // Pending grid edits are committed first, so edit.Sip holds them before the dialog reads
        // it.
        CommitGrids();
        // The lambdas are evaluated later by the dialog. The second is true only while running and
        // while edit.Sip serializes to the same JSON as the stored repo.Settings.Sip, so unsaved
        // SIP changes make it false.
        using var dialog = new ConnectionDialog(edit.Sip, () => phones.PrimaryConnectionState,
            () => running && JsonSerializer.Serialize(edit.Sip) == JsonSerializer.Serialize(repo.Settings.Sip),
            () => Run(Start), () => phones.PrimaryMeasurements, shutdown.Token, background, card, ink, muted, accent);
        // Modal; the using disposes the dialog once it closes.
        dialog.ShowDialog(this);
    }
}
