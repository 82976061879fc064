/*
 * Runs a real CtiHubServer on loopback with the certificate from hub.pfx and connects
 * CtiConnection clients to it. TestHub.StartAsync picks free TCP and UDP ports, registers one
 * client account and one line, and exposes the certificate's fingerprint for pinning. The Message
 * event pushes hub messages into a BlockingCollection. Next takes from that collection, skipping
 * other types, until a message of the wanted type arrives. The second test wires a LocalTapiBridge
 * and a ConnectorEventStabilizer to the connection, so a command from a Peer travels through the
 * bridge, ClientForm.HubCommand and the connection to the hub's Command handler.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AnrufPilot.Core;
using AnrufPilot.CtiClient;
using AnrufPilot.Windows;
using Xunit;

namespace AnrufPilot.Tests.Client;

// The CTI client against the main program's hub on 127.0.0.1: pairing, fingerprint pinning, acks and commands.
public class HubClientTests
{
    /// <summary>
    /// Web defaults use camelCase, case-insensitive property names, which is how the line list from
    /// the hub is read back into CtiLineInfo.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public async Task PairingCodeLogsInOnlyWithTheConfirmedFingerprint()
    {
        using var hub = await TestHub.StartAsync();
        // A code goes through Create and Parse, so the client logs in only with what a pairing
        // code carries.
        var (name, token) = CtiPairingCode.Parse(CtiPairingCode.Create(hub.Account));
        var settings = new ClientSettings { Server = "127.0.0.1", Port = hub.Port, Name = name, Token = token };
        using (var first = new CtiConnection(settings))
            Assert.Equal(hub.Fingerprint, (await Assert.ThrowsAsync<UntrustedServerException>(() => first.ConnectAsync(5000))).Fingerprint);
        settings.ServerFingerprint = hub.Fingerprint;
        var messages = new BlockingCollection<JsonElement>();
        using (var pinned = new CtiConnection(settings))
        {
            pinned.Message += messages.Add;
            await pinned.ConnectAsync(5000);
            Assert.Equal("Test-Hub", Next(messages, "welcome").GetProperty("server").GetString());
        }
        // A pinned fingerprint that differs from the hub's fails with a different exception from
        // the unpinned case, and its message names the TLS certificate.
        settings.ServerFingerprint = new string('A', 64);
        using var changed = new CtiConnection(settings);
        Assert.Contains("TLS-Zertifikat", (await Assert.ThrowsAsync<InvalidOperationException>(() => changed.ConnectAsync(5000))).Message);
    }

    [Fact]
    public async Task CallIsAckedAndConnectorCommandsReachTheHub()
    {
        using var hub = await TestHub.StartAsync();
        var settings = new ClientSettings { Server = "127.0.0.1", Port = hub.Port, Name = hub.Account.Name, Token = hub.Account.Token, ServerFingerprint = hub.Fingerprint };
        // OutgoingAddPrefix "0" is what turns the dialled 301234567 into 0301234567 further down.
        settings.Connector = new CtiConnectorClientSettings { LocalPort = ConnectorTests.FreePort(), LocalToken = "C0FFEE42C0FFEE42", OutgoingAddPrefix = "0" };
        var ready = new TaskCompletionSource<CtiHubServer.ClientSession>();
        // ClientReady hands over the server-side session, which is used later to check pending
        // call acknowledgements.
        hub.Server.ClientReady += ready.SetResult;
        var commands = new BlockingCollection<JsonElement>();
        // Each command is recorded and answered at once with a command_result named after it plus
        // "_pending", so the client's handling of the reply can be checked.
        hub.Server.Command += (session, root) => { commands.Add(root); session.Send(new { type = "command_result", command = root.GetProperty("command").GetString() + "_pending", ok = true, message = "" }); };
        var messages = new BlockingCollection<JsonElement>();
        using var connection = new CtiConnection(settings);
        connection.Message += messages.Add;
        await connection.ConnectAsync(5000);
        Assert.True(ready.Task.Wait(5000));
        var session = ready.Task.Result;
        // The line list the hub sends after login is passed on to both HubCommand and the bridge.
        var lines = Next(messages, "lines").GetProperty("lines").Deserialize<List<CtiLineInfo>>(Web)!;

        var call = new CtiCallEvent("tapi-7", "tapi:1", 1, "Zentrale", "Klingelt", "Eingehend", "030123456", "20", DateTimeOffset.Now);
        hub.Server.PublishCall(call);
        Assert.Equal("tapi-7", Next(messages, "call").GetProperty("call").GetProperty("callId").GetString());
        // The test does nothing to acknowledge the call; the client must send the ack itself,
        // after which the session's oldest pending ack time becomes null.
        Assert.True(SpinWait.SpinUntil(() => session.OldestPendingCallAckUtc is null, 3000), "call not acknowledged");

        // The workstation's TAPI provider answers and dials through the local bridge.
        using var bridge = new LocalTapiBridge(settings.Connector, () => settings.PreferredOutgoingLineKey);
        // The stabilizer's output goes to the bridge, so the hub's call reaches the peer the way
        // it would through the connector.
        using var stabilizer = new ConnectorEventStabilizer(() => settings.DispatchCompatibility, bridge.PublishCall, _ => { });
        // Each bridge command is turned into a hub message by HubCommand, using the settings, the
        // hub's lines and the stabilizer, and is then sent on the connection.
        bridge.Command += c => connection.Send(ClientForm.HubCommand(c, settings, lines, stabilizer));
        bridge.Start();
        bridge.UpdateLines(lines, "");
        using var peer = new ConnectorTests.Peer(settings.Connector.LocalPort, settings.Connector.LocalToken);
        Assert.Equal("OK", peer.Read());
        // The call passes through the stabilizer before the ANSWER that refers to it.
        stabilizer.Handle(call);
        peer.Send("ANSWER", "tapi:1", "tapi-7");
        // DIAL carries an empty line key, yet the resulting command names tapi:1, and the number
        // gains the configured 0 prefix.
        peer.Send("DIAL", "", "301234567");
        Assert.True(commands.TryTake(out var take, 5000));
        Assert.True(commands.TryTake(out var dial, 5000));
        Assert.Equal(("take", "tapi:1", "tapi-7"), (Str(take, "command"), Str(take, "lineKey"), Str(take, "call")));
        Assert.Equal(("dial", "tapi:1", "0301234567"), (Str(dial, "command"), Str(dial, "lineKey"), Str(dial, "number")));
        Assert.Equal("take_pending", Str(Next(messages, "command_result"), "command"));
    }

    /// <summary>
    /// A missing property reads as an empty string, so an absent field compares unequal instead of
    /// throwing.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

    private static JsonElement Next(BlockingCollection<JsonElement> messages, string type)
    {
        while (messages.TryTake(out var m, 5000)) if (Str(m, "type") == type) return m;
        throw new TimeoutException("keine Nachricht " + type);
    }

    private sealed class TestHub : IDisposable
    {
        public CtiHubServer Server = null!;
        public CtiClientAccount Account = null!;
        public int Port;
        public string Fingerprint = "";

        // A fixed self-signed test certificate beside this file (PFX with 3DES, which Mono imports).
        public static async Task<TestHub> StartAsync([CallerFilePath] string source = "")
        {
            // CallerFilePath gives this source file's path, and the certificate is loaded from the
            // same folder.
            var certificate = new X509Certificate2(Path.Combine(Path.GetDirectoryName(source)!, "hub.pfx"), "", X509KeyStorageFlags.Exportable);
            var hub = new TestHub { Port = ConnectorTests.FreePort(), Fingerprint = CertificateIdentity.Fingerprint(certificate) };
            // The token is a 32-character GUID in N format plus 16 characters, 48 in all.
            hub.Account = new CtiClientAccount { Name = "Arbeitsplatz 1", Token = Guid.NewGuid().ToString("N") + "0123456789ABCDEF", FixedExtension = "21" };
            // Binding UDP to port 0 and then closing the socket finds a free discovery port, the
            // way FreePort does for TCP.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var discovery = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
            udp.Close();
            var settings = new CtiServerSettings { BindAddress = "127.0.0.1", Port = hub.Port, DiscoveryPort = discovery, ServerName = "Test-Hub", Clients = [hub.Account], Lines = [new CtiLineRule { DeviceId = 1, Name = "Zentrale" }] };
            hub.Server = new CtiHubServer(settings, certificate);
            await hub.Server.StartAsync();
            return hub;
        }

        public void Dispose() => Server.Dispose();
    }
}
