/*
 * Checks that ConnectionDiagnostics.RunAsync produces the right error rows without a SIP server
 * that answers. A loopback UDP socket that never replies receives the probes, so the test can
 * count and compare what was sent. A user field holding an IP address must stop the check before
 * anything goes out.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AnrufPilot.Core;
using Xunit;

namespace AnrufPilot.Tests.Wizard;

// The connection check's error rows (the answered OPTIONS is in Core/TelephonyTests and in the page test).
public class ConnectionCheckTests
{
    /// <summary>
    /// Records every row handed to Report, in order, so the test can compare them with the list
    /// that RunAsync returns.
    /// </summary>
    private sealed class Rows : IProgress<ConnectionCheck> { public readonly List<ConnectionCheck> Seen = []; public void Report(ConnectionCheck value) => Seen.Add(value); }

    [Fact]
    public async Task SilentServerGetsThreeTriesAndAFailedRow()
    {
        // Port 0 lets the system pick a free port. Because this socket never replies, every probe
        // stays queued in its receive buffer.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var sip = new SipSettings { Server = "127.0.0.1:" + ((IPEndPoint)silent.Client.LocalEndPoint!).Port, User = "621" };
        var progress = new Rows();
        // WaitAsync caps the run at 20 seconds, so a hang fails the test instead of blocking it.
        var rows = await new ConnectionDiagnostics().RunAsync(sip, new(false, false, null, null), false, progress, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(rows, progress.Seen);
        Assert.Equal([("Telefonweg", CheckState.OK), ("IP-Netzwerk", CheckState.OK), ("Sendefähigkeit", CheckState.OK), ("SIP-Abfrage OPTIONS", CheckState.Fehler)], rows.Select(r => (r.Step, r.State)));
        Assert.Equal("Der SIP-Dienst hat in drei UDP-Versuchen nicht geantwortet. SIP-Signalisierung UDP 5060 prüfen.", rows[3].Detail);
        var tries = new List<string>();
        // Each Receive takes one queued datagram, and Available reaches 0 once all of them are
        // read.
        while (silent.Available > 0) { IPEndPoint? from = null; tries.Add(Encoding.UTF8.GetString(silent.Receive(ref from))); }
        Assert.Equal(3, tries.Count);
        // A single distinct text means all three tries sent byte-identical requests.
        Assert.Single(tries.Distinct());
    }

    [Fact]
    public async Task AddressInTheUserFieldStopsBeforeAnythingIsSent()
    {
        using var pbx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // An address in User must be rejected at the SIP-Benutzer row, which is the only row
        // returned.
        var sip = new SipSettings { Server = "127.0.0.1:" + ((IPEndPoint)pbx.Client.LocalEndPoint!).Port, User = "192.168.178.1" };
        var rows = await new ConnectionDiagnostics().RunAsync(sip, new(false, false, null, null), false, null, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("SIP-Benutzer", CheckState.Fehler), (rows.Single().Step, rows.Single().State));
        // The 200 ms pause gives any datagram that was sent time to arrive before the empty buffer
        // is asserted.
        await Task.Delay(200);
        Assert.Equal(0, pbx.Available);
    }
}
