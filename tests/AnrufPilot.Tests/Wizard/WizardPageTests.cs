/*
 * Drives the page "Anschluss-Assistent" and the ConnectionDialog through WindowHost against a
 * minimal SIP responder on loopback. Responder answers every datagram with a 200 OK that echoes
 * the request's dialog headers. PumpUntil keeps the message loop running while a check finishes in
 * the background. F reads private controls by reflection. Reports are read back from the
 * clipboard, so each copy must be read before the next one overwrites it.
 */
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using AnrufPilot.Core;
using AnrufPilot.Tests.Windows;
using AnrufPilot.Windows;
using Xunit;

namespace AnrufPilot.Tests.Wizard;

// The page "Anschluss-Assistent" and the dialog "Verbindung prüfen" against a SIP responder on 127.0.0.1. The found
// systems are put into the page's grid as the search leaves them (the search itself is in DiscoveryTests).
[Collection("window")]
public sealed class WizardPageTests
{
    /// <summary>
    /// Returns a fresh list on each call because the page's grid is given a DataSource twice. The
    /// first system has call monitor, TR-064 and SIP reachable; the second has only SIP reachable.
    /// </summary>
    private static BindingList<DiscoveredPhoneSystem> Found() => new([
        new() { Name = "FRITZ!Box 7590", Host = "127.0.0.1", Kind = "FRITZ!Box / AVM", Vendor = "AVM", CallMonitorOpen = true, Tr064Reachable = true, SipReachable = true },
        new() { Name = "Auerswald Telefonanlage", Host = "127.0.0.2", Kind = "Auerswald / SIP", Vendor = "Auerswald", SipReachable = true }]);

    /// <summary>
    /// Starts an endless receive-and-reply loop in the background and returns the bound port at
    /// once. The loop ends when the client is disposed, because ReceiveAsync then throws
    /// ObjectDisposedException, which is swallowed.
    /// </summary>
    private static int Responder(UdpClient pbx)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var r = await pbx.ReceiveAsync(); var request = Encoding.UTF8.GetString(r.Buffer);
                    // Keeps only the Via, From, To, Call-ID and CSeq lines, which the reply must
                    // carry back so the requester can match it to its request. Header lines are
                    // split on CRLF.
                    var keep = request.Split(["\r\n"], StringSplitOptions.None).Where(h => h.StartsWith("Via:") || h.StartsWith("From:") || h.StartsWith("To:") || h.StartsWith("Call-ID:") || h.StartsWith("CSeq:"));
                    // Content-Length 0 followed by an empty line ends a bodiless SIP response.
                    var reply = Encoding.UTF8.GetBytes("SIP/2.0 200 OK\r\n" + string.Join("\r\n", keep) + "\r\nContent-Length: 0\r\n\r\n");
                    await pbx.SendAsync(reply, reply.Length, r.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException) { }
        });
        return ((IPEndPoint)pbx.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Checks done before each pump. It throws TimeoutException once the deadline passes (15
    /// seconds by default) without the condition turning true.
    /// </summary>
    private static void PumpUntil(Func<bool> done, int seconds = 15)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); WindowHost.Pump())
            if (DateTime.UtcNow > until) throw new TimeoutException("Keine Antwort der Seite.");
    }

    /// <summary>
    /// Reads a non-public instance field by name and casts it to T.
    /// </summary>
    private static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    [Fact]
    public void TakesOverFoundSystemsShowsTheirGuideRunsAllChecksAndCopiesTheReports() => WindowHost.Run(w =>
    {
        using var pbx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = Responder(pbx);
        w.Open("Anschluss-Assistent");
        w.Grid().DataSource = Found();
        // Row 1 and then row 0 are selected, so the assertions below see one guide dialog for each
        // system.
        w.Select(w.Grid(), 1); w.Click("Einrichtungsanleitung");
        w.Select(w.Grid(), 0); w.Click("Einrichtungsanleitung");
        Assert.Contains(w.Dialogs, d => d.StartsWith("Einrichtung · Auerswald Telefonanlage: Erkannt: Auerswald Telefonanlage · 127.0.0.2") && d.Contains("Herstellerhinweis: Auerswald"));
        Assert.Contains(w.Dialogs, d => d.StartsWith("Einrichtung · FRITZ!Box 7590: Erkannt: FRITZ!Box 7590 · 127.0.0.1") && d.Contains("Telefonie → Telefoniegeräte") && d.Contains("TR-064: erreichbar"));
        // Taking the system over as an additional connection yields a single entry named
        // "Auerswald Telefonanlage 2" with port 5074 and REFER. The page then switches to
        // "Einrichtung".
        w.Select(w.Grid(), 1); w.Click("Als weitere Anlage übernehmen");
        var added = w.Edit.AdditionalConnections.Single();
        Assert.Equal(("Auerswald Telefonanlage 2", "Auerswald / TAPI", "127.0.0.2", 5074, "REFER"), (added.Name, added.Type, added.Sip.Server, added.Sip.LocalPort, added.Sip.TransferMethod));
        Assert.Equal("Einrichtung", w.Get<string>("page"));
        // The page is opened again because the takeover left it.
        w.Open("Anschluss-Assistent");
        w.Grid().DataSource = Found();
        w.Select(w.Grid(), 0); w.Click("Als Anlage 1 übernehmen");
        Assert.Equal(("FRITZ!Box", "127.0.0.1", "FRITZ!Box direkt", "Brücke", "127.0.0.1"), (w.Edit.PrimaryConnectionType, w.Edit.Sip.Server, w.Edit.Sip.Profile, w.Edit.Sip.TransferMethod, w.Edit.FritzMonitor.Host));

        (w.Edit.Sip.Server, w.Edit.Sip.User) = ("127.0.0.1:" + port, "621");
        // The primary SIP server now points at the responder's port, so the OPTIONS probe from
        // "Alles prüfen" gets 200 OK.
        w.Open("Anschluss-Assistent");
        // The result box is found by its initial text, since it has no other marker here.
        var result = WindowHost.All<TextBox>(w.Content).Single(t => t.Text == "Noch nicht geprüft.");
        w.Click("Alles prüfen");
        // Waits until the result text contains "OFFEN", then checks the OK row of the SIP probe
        // and the hint for the incomplete second connection.
        PumpUntil(() => result.Text.Contains("OFFEN"));
        Assert.Contains("OK · SIP-Abfrage OPTIONS: HTTP-Code 200: Der SIP-Dienst antwortet.", result.Text);
        Assert.Contains("HINWEIS · Auerswald Telefonanlage 2: SIP-Zugang noch nicht vollständig eingetragen.", result.Text);
        w.Click("Bericht kopieren");
        // The copied report ends with the result text after a CRLF, so the copy puts something in
        // front of it.
        Assert.EndsWith("\r\n" + result.Text, Clipboard.GetText());

        // The handler below fills rows and report. The deadline bounds how long it keeps waiting
        // for the check.
        string[]? rows = null; string? report = null; var deadline = DateTime.UtcNow.AddSeconds(15);
        // Ignores other forms by returning false. While the check button is disabled or the grid
        // is still empty, it returns true and leaves the dialog open until the deadline. After
        // that it reads the rows, copies the report and closes the dialog.
        w.OnDialog = f =>
        {
            if (f is not ConnectionDialog dialog) return false;
            var grid = WindowHost.All<DataGridView>(dialog).First();
            if ((!F<Button>(dialog, "check").Enabled || grid.Rows.Count == 0) && DateTime.UtcNow < deadline) return true;
            rows = grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" | ", r.Cells.Cast<DataGridViewCell>().Select(c => c.FormattedValue))).ToArray();
            WindowHost.All<Button>(dialog).First(b => b.Text == "Bericht kopieren").PerformClick();
            report = Clipboard.GetText();
            dialog.Close();
            return true;
        };
        w.Click("Verbindung prüfen");
        Assert.NotNull(rows);
        // For the first three rows only the step and state cells are compared. The SIP row is
        // compared in full.
        Assert.Equal(["Telefonweg | OK", "IP-Netzwerk | OK", "Sendefähigkeit | OK", "SIP-Abfrage OPTIONS | OK | HTTP-Code 200: Der SIP-Dienst antwortet."], rows.Select((r, i) => i < 3 ? string.Join(" | ", r.Split([" | "], StringSplitOptions.None).Take(2)) : r));
        Assert.Contains("SIP-Abfrage OPTIONS | OK | HTTP-Code 200: Der SIP-Dienst antwortet.", report);
    });

    [Fact]
    public void DialogObservesTheCallOfTheExpectedCallerAndReportsWithoutItsNumber() => WindowHost.Run(w =>
    {
        // The dialog reads this list through its callback, so calls added after the click are seen
        // by the observation.
        var calls = new List<CallMeasurement>();
        // Same settings, registered a moment ago with 200: the check answers without asking the network.
        using var dialog = new ConnectionDialog(new SipSettings { Server = "127.0.0.1", User = "621", Register = true }, () => new(true, true, DateTimeOffset.UtcNow, 200),
            () => true, () => Task.CompletedTask, () => calls, CancellationToken.None, Color.White, Color.White, Color.Black, Color.Gray, Color.Teal);
        dialog.Show(); WindowHost.Pump();
        // Tab index 1 holds the test-call controls.
        WindowHost.All<TabControl>(dialog).Single().SelectedIndex = 1; WindowHost.Pump();
        // The expected caller is typed with spaces and a slash. Call "b" from 01711234567 must
        // match it, while call "a" from 0301111 must not.
        F<TextBox>(dialog, "expectedCaller").Text = "0171 / 123 4567";
        WindowHost.All<Button>(dialog).First(b => b.Text == "Testanruf beobachten").PerformClick();
        // Call "a" comes first with another number, so the label showing "b" proves the filter
        // picked the expected caller.
        calls.Add(new("a", "0301111", DateTimeOffset.UtcNow.AddSeconds(1), true, false, "G.711 A-law (PCMA)", 9, 9, 9, 9, 0, "Nicht ausgeführt", "Verbunden"));
        calls.Add(new("b", "01711234567", DateTimeOffset.UtcNow.AddSeconds(2), true, true, "G.711 µ-law (PCMU)", 120, 80, 200, 150, 1, "Weiterleitung fehlgeschlagen", "Beendet"));
        var label = F<Label>(dialog, "callLabel");
        PumpUntil(() => label.Text.StartsWith("Anruf von"), 5);
        Assert.StartsWith("Anruf von 01711234567", label.Text);
        // The dialog has more than one "Bericht kopieren" button, and the last one is used here.
        WindowHost.All<Button>(dialog).Last(b => b.Text == "Bericht kopieren").PerformClick();
        var report = Clipboard.GetText();
        Assert.Contains("SIP-Abfrage OPTIONS | OK | Gilt noch", report);
        Assert.Contains("Sprachformat | OK | G.711 µ-law (PCMU)", report);
        Assert.Contains("Tastentöne | OK | 1 RTP-Tastentöne erkannt.", report);
        Assert.Contains("Weiterleitung | Fehler | Weiterleitung fehlgeschlagen", report);
        // The typed caller number must not appear in the copied report, even though the call was
        // matched.
        Assert.DoesNotContain("0171", report);
        dialog.Close();
    });
}
