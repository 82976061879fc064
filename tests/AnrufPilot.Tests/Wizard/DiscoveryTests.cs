using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using AnrufPilot.Core;
using Xunit;

namespace AnrufPilot.Tests.Wizard;

// PhoneDiscovery always also asks fritz.box, the gateways and SSDP multicast, so the search runs in a child process
// in a network namespace of its own (unshare --net, as root), where only loopback exists. There the stand-in
// devices listen: a router on 127.0.0.1 (call monitor 1012, TR-064 description 49000, SIP 5060) and a phone system
// on 127.0.0.2 that only answers SIP OPTIONS.
public class DiscoveryTests
{
    [Fact]
    public async Task FindsStandInDevicesByHintAndMergesTheirRows()
    {
        var dll = typeof(DiscoveryTests).Assembly.Location;
        var info = new ProcessStartInfo("unshare", $"--net csharp -r:\"{dll}\" -e \"AnrufPilot.Tests.Wizard.InNamespace.Discover();\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll)! };
        using var child = Process.Start(info)!;
        var output = child.StandardOutput.ReadToEndAsync(); var errors = child.StandardError.ReadToEndAsync();
        if (!child.WaitForExit(60_000)) { child.Kill(); throw new TimeoutException("Suche im Namensraum hängt."); }
        var (text, problems) = (await output, await errors);
        var rows = text.Split('\n').Where(l => l.StartsWith("ROW\t")).Select(l => l.TrimEnd('\r').Split('\t').Skip(1).ToArray()).ToList();
        Assert.True(rows.Count > 0, text + problems);
        // Three hints name 127.0.0.1 (bare, as SIP URI with user and port, as LOCALHOST): one row. The router is
        // named from its TR-064 model; the phone system's vendor comes from its SIP Server header.
        Assert.Equal([
            ["FRITZ!Box 7590", "127.0.0.1", "FRITZ!Box / AVM", "AVM", "True", "True", "True", "SIP-Dienst antwortet · AVM FRITZ!Box 7590 150.07.57"],
            ["Auerswald Telefonanlage", "127.0.0.2", "Auerswald / SIP", "Auerswald", "False", "False", "True", "SIP-Dienst antwortet · Auerswald COMpact 5500R"]], rows);
    }
}

/// <summary>Runs in the namespace: loopback up, stand-in devices, the search, one ROW line per result.</summary>
public static class InNamespace
{
    public static void Discover()
    {
        var ifreq = new byte[40]; Encoding.ASCII.GetBytes("lo").CopyTo(ifreq, 0);
        int fd = socket(2, 2, 0); // AF_INET, SOCK_DGRAM
        ioctl(fd, 0x8913, ifreq); // SIOCGIFFLAGS
        ifreq[16] |= 1; // IFF_UP
        if (ioctl(fd, 0x8914, ifreq) != 0) throw new InvalidOperationException("Loopback im Namensraum nicht aktiv.");
        var monitor = new TcpListener(IPAddress.Loopback, 1012); monitor.Start();
        var tr064 = new TcpListener(IPAddress.Loopback, 49000); tr064.Start();
        _ = Task.Run(async () => { while (true) (await monitor.AcceptTcpClientAsync()).Close(); });
        _ = Task.Run(async () => { while (true) _ = Describe(await tr064.AcceptTcpClientAsync()); });
        Sip("127.0.0.1", "AVM FRITZ!Box 7590 150.07.57"); Sip("127.0.0.2", "Auerswald COMpact 5500R");
        var found = PhoneDiscovery.DiscoverAsync(["127.0.0.1", "sip:621@127.0.0.1:5060;transport=udp", "LOCALHOST", " ", "sip:127.0.0.2"], false, CancellationToken.None).GetAwaiter().GetResult();
        foreach (var d in found) Console.WriteLine(string.Join("\t", "ROW", d.Name, d.Host, d.Kind, d.Vendor, d.CallMonitorOpen, d.Tr064Reachable, d.SipReachable, d.Detail));
        Console.Out.Flush(); Environment.Exit(0);
    }

    private static async Task Describe(TcpClient client)
    {
        using var _ = client; var stream = client.GetStream(); var buffer = new byte[4096];
        if (await stream.ReadAsync(buffer, 0, buffer.Length) == 0) return;
        var xml = "<?xml version=\"1.0\"?><root xmlns=\"urn:dslforum-org:device-1-0\"><device><friendlyName>Büro</friendlyName><manufacturer>AVM</manufacturer><modelName>FRITZ!Box 7590</modelName></device></root>";
        var body = Encoding.UTF8.GetBytes(xml);
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, 0, head.Length); await stream.WriteAsync(body, 0, body.Length);
    }

    private static void Sip(string ip, string server)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 5060));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var r = await udp.ReceiveAsync(); var request = Encoding.UTF8.GetString(r.Buffer);
                var keep = request.Split(["\r\n"], StringSplitOptions.None).Where(h => h.StartsWith("Via:") || h.StartsWith("From:") || h.StartsWith("To:") || h.StartsWith("Call-ID:") || h.StartsWith("CSeq:"));
                var reply = Encoding.UTF8.GetBytes("SIP/2.0 200 OK\r\n" + string.Join("\r\n", keep) + $"\r\nServer: {server}\r\nContent-Length: 0\r\n\r\n");
                await udp.SendAsync(reply, reply.Length, r.RemoteEndPoint);
            }
        });
    }

    [DllImport("libc")] private static extern int socket(int domain, int type, int protocol);
    [DllImport("libc")] private static extern int ioctl(int fd, ulong request, byte[] ifreq);
}
