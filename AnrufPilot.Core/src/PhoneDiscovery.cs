/*
 * Finds phone systems on the local IPv4 network and describes each one. DiscoverAsync gathers
 * candidate hosts from caller hints, a fixed FRITZ!Box name, SSDP replies, interface gateways and,
 * in deep mode, a sweep of each interface's /24. It then probes every candidate in parallel on TCP
 * 1012, TCP 49000 and SIP over UDP 5060. Those results, an optional TR-064 description fetch and
 * vendor keywords decide each row's name, kind and detail text. Each probe swallows its own errors
 * and reports absence instead.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace AnrufPilot.Core;

public static class PhoneDiscovery
{
    /// <summary>
    /// Hosts that fail to resolve produce no row. Cancelling ct during a limiter or semaphore wait
    /// throws OperationCanceledException, while cancellation inside a probe only makes that probe
    /// report nothing.
    /// </summary>
    public static async Task<IReadOnlyList<DiscoveredPhoneSystem>> DiscoverAsync(IEnumerable<string>? hints, bool deep, CancellationToken ct)
    {
        // Caps the per-host probing phase at 20 hosts at once; the using declaration below
        // disposes it after that phase.
        var limiter = new SemaphoreSlim(20);
        var rows = new ConcurrentBag<DiscoveredPhoneSystem>();
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Hints may be SIP URIs or host:port strings; Host reduces them to a bare host, and empty
        // results are dropped.
        if (hints is not null) foreach (var h in hints) { var host = Host(h); if (host.Length > 0) candidates.Add(host); }
        candidates.Add("fritz.box");
        // SSDP contributes both responder addresses and hosts named in LOCATION headers.
        foreach (var ip in await DiscoverSsdp(ct)) candidates.Add(ip);
        // Only IPv4, non-loopback gateways of interfaces that are up are added.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up))
            foreach (var gw in nic.GetIPProperties().GatewayAddresses.Select(x => x.Address).Where(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x)))
                candidates.Add(gw.ToString());
        if (deep)
        {
            var fresh = new HashSet<string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up))
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x.Address)))
                {
                    var b = unicast.Address.GetAddressBytes();
                    // Link-local 169.254.x.x addresses are skipped.
                    if (b[0] == 169 && b[1] == 254) continue;
                    for (var i = 1; i < 255; i++)
                    {
                        var other = new IPAddress(new[] { b[0], b[1], b[2], (byte)i }).ToString();
                        if (other != unicast.Address.ToString()) fresh.Add(other);
                    }
                }
            var found = new ConcurrentBag<string>();
            using var sem = new SemaphoreSlim(48);
            // At most 512 addresses are swept, in the set's enumeration order, with 48 probes in
            // flight, so with several interfaces some ranges may be cut off.
            await Task.WhenAll(fresh.Take(512).Select(async ip =>
            {
                await sem.WaitAsync(ct);
                // The short-circuit OR stops at the first open service; a silent host costs three
                // 220 ms timeouts.
                try { if (await ProbeTcp(ip, 1012, 220, ct) || await ProbeTcp(ip, 49000, 220, ct) || (await ProbeSipUdp(ip, 5060, 220, ct)).Reachable) found.Add(ip); }
                finally { sem.Release(); }
            }));
            foreach (var ip in found) candidates.Add(ip);
        }
        // Disposes the limiter when the method returns, after every host task below has finished.
        using var _ = limiter;
        await Task.WhenAll(candidates.Select(async host =>
        {
            await limiter.WaitAsync(ct);
            try
            {
                var ip = await Resolve(host, ct);
                if (ip is null) return;
                // Reported hosts get 550 ms per probe, longer than the 220 ms sweep probes.
                var callMonitor = await ProbeTcp(ip, 1012, 550, ct);
                var tr064 = await ProbeTcp(ip, 49000, 550, ct);
                // The TR-064 description is fetched only when port 49000 accepted a connection.
                var model = tr064 ? await TryGetDeviceInfo(ip, ct) : null;
                var sip = await ProbeSipUdp(ip, 5060, 550, ct);
                var vendor = DetectVendor(string.Join(" ", host, model ?? "", sip.Banner));
                // An open 1012 or 49000 port alone marks the host as FRITZ!Box, even with no
                // vendor keyword.
                var fritz = vendor == "AVM" || host.Contains("fritz", StringComparison.OrdinalIgnoreCase) || tr064 || callMonitor || (model?.Contains("FRITZ", StringComparison.OrdinalIgnoreCase) ?? false);
                // Name falls back from model to vendor to SIP reachability; e.g. vendor
                // "Auerswald" without any FRITZ sign gives "Auerswald Telefonanlage".
                var name = fritz ? (string.IsNullOrWhiteSpace(model) ? "FRITZ!Box" : model!)
                    : vendor.Length > 0 ? $"{vendor} Telefonanlage" : sip.Reachable ? "SIP-Telefonanlage" : "Router / Telefonanlage";
                var kind = fritz ? "FRITZ!Box / AVM" : vendor.Length > 0 ? $"{vendor} / SIP" : sip.Reachable ? "SIP-Telefonanlage" : "Netzwerk-Telefonie";
                var detail = sip.Reachable ? "SIP-Dienst antwortet" + (sip.Banner.Length > 0 ? $" · {sip.Banner}" : "")
                    : tr064 ? "FRITZ!Box/TR-064 erreichbar; SIP-Nebenstelle in der Box einrichten"
                    : callMonitor ? "Optionale FRITZ!Box-Zusatzanzeige erreichbar"
                    : "Gerät erreichbar; Telefoniefunktionen manuell prüfen";
                rows.Add(new DiscoveredPhoneSystem { Name = name, Host = ip, Kind = kind, Vendor = fritz ? "AVM" : vendor, CallMonitorOpen = callMonitor, Tr064Reachable = tr064, SipReachable = sip.Reachable, Detail = detail });
            }
            finally { limiter.Release(); }
        }));
        // Rows for the same address, e.g. from a name and its IP, collapse to the one with the
        // most services; the list then puts SIP-reachable hosts first, then TR-064, then orders by
        // address text.
        return rows.GroupBy(x => x.Host, StringComparer.OrdinalIgnoreCase).Select(g => g.OrderByDescending(x => x.SipReachable).ThenByDescending(x => x.Tr064Reachable).ThenByDescending(x => x.CallMonitorOpen).First()).OrderByDescending(x => x.SipReachable).ThenByDescending(x => x.Tr064Reachable).ThenBy(x => x.Host).ToList();
    }

    /// <summary>
    /// Sends one SSDP M-SEARCH to the multicast group and gathers replies; any socket error returns
    /// what was collected so far, possibly nothing.
    /// </summary>
    private static async Task<IReadOnlyCollection<string>> DiscoverSsdp(CancellationToken ct)
    {
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            var req = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: ssdp:all\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(req);
            await udp.SendAsync(bytes, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900), ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Ends the receive loop after 1100 ms even if replies keep coming, just beyond the
            // one-second MX window given to responders.
            timeout.CancelAfter(1100);
            while (!timeout.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try { result = await udp.ReceiveAsync(timeout.Token); } catch (OperationCanceledException) { break; } catch { break; }
                var text = Encoding.UTF8.GetString(result.Buffer);
                var location = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase));
                if (location is not null && Uri.TryCreate(location[(location.IndexOf(':') + 1)..].Trim(), UriKind.Absolute, out var uri) && uri.Host.Length > 0) hosts.Add(uri.Host);
                hosts.Add(result.RemoteEndPoint.Address.ToString());
            }
        }
        catch { }
        return hosts;
    }

    /// <summary>
    /// Returns a model string from the TR-064 description, or null on timeout, HTTP error or
    /// unparsable XML.
    /// </summary>
    private static async Task<string?> TryGetDeviceInfo(string host, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(800);
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(800) };
            var xml = await client.GetStringAsync($"http://{host}:49000/tr64desc.xml", cts.Token);
            var doc = XDocument.Parse(xml);
            var model = ElementText(doc, "modelName");
            var friendly = ElementText(doc, "friendlyName");
            // Prefers a modelName containing FRITZ, then a friendlyName containing FRITZ, else
            // modelName, else friendlyName.
            return !string.IsNullOrWhiteSpace(model) && model.Contains("FRITZ", StringComparison.OrdinalIgnoreCase) ? model : !string.IsNullOrWhiteSpace(friendly) && friendly.Contains("FRITZ", StringComparison.OrdinalIgnoreCase) ? friendly : model ?? friendly;
        }
        catch { return null; }
    }

    /// <summary>
    /// Strips sip:/sips: and ;parameters, then lets Uri split off user, port and path; e.g.
    /// "sip:fritz.box:5060;transport=udp" becomes "fritz.box".
    /// </summary>
    private static string Host(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var value = System.Text.RegularExpressions.Regex.Replace(raw.Trim(), "sips?:", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var i = value.IndexOf(';'); if (i >= 0) value = value[..i];
        return Uri.TryCreate("http://" + value, UriKind.Absolute, out var uri) ? uri.Host : value;
    }

    /// <summary>
    /// Literal IPv4 addresses pass through; names resolve to their first IPv4 address, and failures
    /// or IPv6-only names give null.
    /// </summary>
    private static async Task<string?> Resolve(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var address) && address.AddressFamily == AddressFamily.InterNetwork) return address.ToString();
        try { return (await Dns.GetHostAddressesAsync(host).WaitAsync(ct)).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)?.ToString(); }
        catch { return null; }
    }

    private sealed record SipProbe(bool Reachable, string Banner);
    /// <summary>
    /// Sends one SIP OPTIONS request and waits for a single reply; any reply starting with SIP/2.0
    /// counts as reachable, whatever its status code.
    /// </summary>
    private static async Task<SipProbe> ProbeSipUdp(string host, int port, int timeoutMs, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            // Connecting fixes the remote endpoint and lets the OS pick the local address that the
            // Via and From headers advertise.
            udp.Connect(host, port);
            var local = (IPEndPoint?)udp.Client.LocalEndPoint;
            var localIp = local?.Address.ToString() ?? "127.0.0.1";
            var localPort = local?.Port ?? 0;
            var id = Guid.NewGuid().ToString("N");
            // The 32-digit GUID supplies branch (digits 0–11), tag (12–19) and Call-ID, so each
            // probe is distinct.
            var request = $"OPTIONS sip:{host} SIP/2.0\r\nVia: SIP/2.0/UDP {localIp}:{localPort};branch=z9hG4bK{id[..12]};rport\r\nFrom: <sip:anrufpilot@{localIp}>;tag={id[12..20]}\r\nTo: <sip:{host}>\r\nCall-ID: {id}@anrufpilot\r\nCSeq: 1 OPTIONS\r\nMax-Forwards: 1\r\nUser-Agent: AnrufPilot-Discovery\r\nContent-Length: 0\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(request);
            await udp.SendAsync(bytes, cts.Token);
            var result = await udp.ReceiveAsync(cts.Token);
            var response = Encoding.UTF8.GetString(result.Buffer);
            if (!response.StartsWith("SIP/2.0", StringComparison.OrdinalIgnoreCase)) return new SipProbe(false, "");
            var server = HeaderValue("Server", response);
            if (server.Length == 0) server = HeaderValue("User-Agent", response);
            // Banner comes from Server, else User-Agent, cut to 160 characters.
            return new SipProbe(true, server.Length > 160 ? server[..160] : server);
        }
        catch { return new SipProbe(false, ""); }
    }

    /// <summary>
    /// Returns the first keyword match in this fixed order, so text naming both FRITZ and Asterisk
    /// yields "AVM"; empty when none match.
    /// </summary>
    private static string DetectVendor(string text)
    {
        if (text.Contains("FRITZ", StringComparison.OrdinalIgnoreCase) || text.Contains("AVM", StringComparison.OrdinalIgnoreCase)) return "AVM";
        if (text.Contains("Auerswald", StringComparison.OrdinalIgnoreCase)) return "Auerswald";
        if (text.Contains("Gigaset", StringComparison.OrdinalIgnoreCase)) return "Gigaset";
        if (text.Contains("3CX", StringComparison.OrdinalIgnoreCase)) return "3CX";
        if (text.Contains("Yeastar", StringComparison.OrdinalIgnoreCase)) return "Yeastar";
        if (text.Contains("Starface", StringComparison.OrdinalIgnoreCase)) return "STARFACE";
        if (text.Contains("Asterisk", StringComparison.OrdinalIgnoreCase)) return "Asterisk";
        if (text.Contains("FreePBX", StringComparison.OrdinalIgnoreCase)) return "FreePBX";
        return "";
    }

    /// <summary>
    /// Only a connection completed within timeoutMs counts as open; refusals, timeouts and name
    /// failures all return false.
    /// </summary>
    private static async Task<bool> ProbeTcp(string host, int port, int timeoutMs, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        using var tcp = new TcpClient();
        try { await tcp.ConnectAsync(host, port, cts.Token); return tcp.Connected; }
        catch { return false; }
    }

    /// <summary>
    /// Matches on local name only, so namespaced TR-064 elements are found; gives the first match
    /// in document order, trimmed, or null.
    /// </summary>
    internal static string? ElementText(XDocument d, string name) => d.Descendants().FirstOrDefault(x => x.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value?.Trim();
    /// <summary>
    /// Returns the trimmed value of the first line starting with "name:", ignoring case, or empty;
    /// a space before the colon prevents a match.
    /// </summary>
    private static string HeaderValue(string name, string text)
    {
        var line = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase));
        return line is null ? "" : line[(name.Length + 1)..].Trim();
    }
}
