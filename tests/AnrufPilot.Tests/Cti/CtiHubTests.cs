/*
 * Runs the CTI hub over TLS on loopback, with Desk playing the workstations: it reads one JSON
 * message per line into a queue, and tests wait for messages by type. StartHub builds a hub
 * directly from a certificate file found relative to this source file. The window test instead
 * fills in the main window's settings, starts the hub through the window, and causes rings by
 * appending commands to the control file named by TAPI32_CONTROL. Until and Desk's idle callback
 * pump the window's message loop, so waits on the UI thread do not block the hub running there.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using AnrufPilot.Core;
using AnrufPilot.Tests.Client;
using AnrufPilot.Tests.Windows;
using AnrufPilot.Windows;
using Xunit;

namespace AnrufPilot.Tests.Cti;

// The CTI hub as a workstation sees it over TLS on 127.0.0.1: login, owner-only separation, and the whole path from a
// ring on the tapi32 stand-in through the TAPI helper and the main window to the desk and back.
[Collection("window")]
public class CtiHubTests
{
    /// <summary>
    /// The token is the 32 hex digits of a Guid plus a fixed 16-character suffix, 48 characters in
    /// all; the suffix always holds a '0', so the Replace in the wrong-token test always changes
    /// it.
    /// </summary>
    private static CtiClientAccount Account(string name, string extension = "") => new() { Name = name, Token = Guid.NewGuid().ToString("N") + "0123456789ABCDEF", FixedExtension = extension };

    /// <summary>
    /// CallerFilePath supplies this file's path, so hub.pfx is read from the source tree with an
    /// empty password; the single line with DeviceId 1 shows up as lineKey "tapi:1".
    /// </summary>
    private static async Task<CtiHubServer> StartHub(int port, CtiClientAccount[] accounts, [CallerFilePath] string source = "")
    {
        var certificate = new X509Certificate2(Path.Combine(Path.GetDirectoryName(source)!, "..", "Client", "hub.pfx"), "", X509KeyStorageFlags.Exportable);
        // The discovery port is taken from a free UDP port so the hub never binds a fixed one.
        var hub = new CtiHubServer(new CtiServerSettings { BindAddress = "127.0.0.1", Port = port, DiscoveryPort = FreeUdpPort(), ServerName = "Test-Hub", Clients = accounts.ToList(), Lines = [new CtiLineRule { DeviceId = 1, Name = "Zentrale" }] }, certificate);
        await hub.StartAsync();
        return hub;
    }

    [Fact]
    public async Task WrongTokenIsRefusedAndNoSessionIsMade()
    {
        var port = ConnectorTests.FreePort();
        var account = Account("Arbeitsplatz 1");
        using var hub = await StartHub(port, [account]);
        using var desk = new Desk(port);
        desk.Send(new { type = "hello", token = account.Token.Replace('0', '1'), name = account.Name, extension = "" });
        // The hub answers a bad token with an error message, then closes the connection; Closed
        // completes when the reading loop ends.
        Assert.Contains("Kopplungsschlüssel ist nicht gültig", desk.Next("error").GetProperty("message").GetString());
        Assert.True(desk.Closed.Wait(5000), "connection stays open");
        Assert.Empty(hub.ConnectedClientNames());
    }

    [Fact]
    public async Task ConnectedCallShowsOnlyAtTheTakingDeskOthersSeeItEnded()
    {
        var port = ConnectorTests.FreePort();
        CtiClientAccount first = Account("Arbeitsplatz 1"), second = Account("Arbeitsplatz 2");
        using var hub = await StartHub(port, [first, second]);
        using var one = Desk.Login(port, first);
        using var two = Desk.Login(port, second);
        var ring = new CtiCallEvent("77", "tapi:1", 1, "Zentrale", "Klingelt", "Eingehend", "030123456", "20", DateTimeOffset.Now);
        // PublishCall returns the number of desks the event reached: both logged-in desks.
        Assert.Equal(2, hub.PublishCall(ring));
        Assert.Equal("Klingelt", State(one.Next("call")));
        Assert.Equal("Klingelt", State(two.Next("call")));
        // Second is marked as the owner before the call becomes connected, so only that desk sees
        // "Verbunden".
        hub.MarkCallOwnerIntent("77", "tapi:1", second.Name, "030123456");
        hub.PublishCall(ring with { State = "Verbunden" });
        Assert.Equal("Verbunden", State(two.Next("call")));
        var other = one.Next("call");
        // The first desk still gets the call, but as ended, with a notification line naming the
        // reason.
        Assert.Equal(("Beendet", "Anderweitig angenommen"), (State(other), other.GetProperty("notificationLine1").GetString()));
    }

    /// <summary>
    /// "CTI-Zentrale starten" in the window: discovery answers, a desk logs in, a ring on the stand-in reaches it, is
    /// acked and taken (TAPI redirect to the desk's extension); a ring on a line whose time rule says KI is redirected
    /// to the assistant extension; "Rückruf über AP CTI" dials out on the dial line.
    /// </summary>
    [Fact]
    public void RingReachesTheDeskWhichTakesItAndAnAiLineIsRedirected()
    {
        // The hub reads ring commands from this temporary file; the previous value of the variable
        // is restored in finally.
        var control = Path.GetTempFileName();
        var old = Environment.GetEnvironmentVariable("TAPI32_CONTROL");
        Environment.SetEnvironmentVariable("TAPI32_CONTROL", control);
        try
        {
            WindowHost.Run(w =>
            {
                var account = Account("Arbeitsplatz 1", "31");
                var port = ConnectorTests.FreePort();
                var cti = w.Edit.CtiServer;
                (cti.BindAddress, cti.Port, cti.DiscoveryPort, cti.Clients) = ("127.0.0.1", port, FreeUdpPort(), [account]);
                cti.Lines = [new CtiLineRule { DeviceId = 0, Name = "Zentrale" },
                    new CtiLineRule { DeviceId = 1, Name = "Vertrieb", AllowDial = false, AssistantExtension = "40", TimeRules = [new CtiTimeActionRule { Name = "Immer KI", Days = "Mo,Di,Mi,Do,Fr,Sa,So", Start = "00:00", End = "00:00", Mode = "KI" }] },
                    new CtiLineRule { DeviceId = 2, Name = "Service", AllowDial = false, AllowedClients = "Arbeitsplatz 2" }];
                w.Edit.Sip.Server = "127.0.0.1";
                // The private start method is called by name; Until pumps the UI loop so the task
                // begun on that thread can finish.
                var start = (Task)w.Call("StartIntegratedCtiAsync")!;
                Until(() => start.IsCompleted, 60);
                start.GetAwaiter().GetResult();

                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    // Sends the discovery request and expects JSON naming the hub's port and a
                    // 64-character fingerprint.
                    var ask = Encoding.ASCII.GetBytes("FL_ANRUFPILOT_CTI_DISCOVER_V1");
                    udp.Send(ask, ask.Length, new IPEndPoint(IPAddress.Loopback, cti.DiscoveryPort));
                    var reply = udp.ReceiveAsync();
                    Until(() => reply.IsCompleted, 5);
                    using var found = JsonDocument.Parse(Encoding.UTF8.GetString(reply.Result.Buffer));
                    Assert.Equal((port, 64), (found.RootElement.GetProperty("port").GetInt32(), found.RootElement.GetProperty("fingerprint").GetString()!.Length));
                }

                // WindowHost.Pump is passed as idle so every wait on the desk keeps the window's
                // message loop running.
                using var desk = Desk.Login(port, account, WindowHost.Pump);
                Assert.Equal(["tapi:0", "tapi:1", "sip:primary"], desk.Lines.EnumerateArray().Select(l => l.GetProperty("lineKey").GetString()));
                File.AppendAllText(control, "ring 0 030123456\n");
                var ring = desk.NextCall("tapi:0", "Klingelt");
                Assert.Equal("030123456", ring.GetProperty("caller").GetString());
                // The take first reports take_pending, then the redirect result; the account was
                // given fixed extension 31.
                desk.Send(new { type = "command", command = "take", lineKey = "tapi:0", call = ring.GetProperty("callId").GetString() });
                Assert.Equal("take_pending", desk.Next("command_result").GetProperty("command").GetString());
                var result = desk.Next("command_result");
                Assert.Equal(("redirect_success", true), (result.GetProperty("operation").GetString(), result.GetProperty("ok").GetBoolean()));
                // The log line proves the hub received the event_ack that Desk sends by itself.
                Assert.Contains(Log(w), l => l.Contains("Client bestätigt Rufereignis: Arbeitsplatz 1 · tapi:0 · Klingelt"));

                File.AppendAllText(control, "ring 1 0221555666\n");
                var ai = desk.NextCall("tapi:1", "Klingelt");
                desk.NextCall("tapi:1", "Beendet");
                Assert.Contains(Log(w), l => l.Contains("Vertrieb: Zeitregel: Immer KI → KI-Nebenstelle 40."));
                Assert.Contains(Log(w), l => l.Contains("TAPI redirect_success · Call " + ai.GetProperty("callId").GetString()));

                // Adds a callback, opens the Rückrufe page, selects its first row and answers the
                // confirmation with Yes. The call appears outgoing on tapi:0, the only line that
                // allows dialling.
                w.Repo.UpdateData(d => d.Callbacks.Add(new CallbackRequest { Name = "Erika Muster", Phone = "0301234567" }));
                w.Open("Rückrufe");
                w.Select(w.Grid(), 0);
                w.OnDialog = f => { f.DialogResult = DialogResult.Yes; return true; };
                w.Click("Rückruf über AP CTI");
                var dial = desk.NextCall("tapi:0", "Wählt");
                Assert.Equal(("Ausgehend", "0301234567"), (dial.GetProperty("direction").GetString(), dial.GetProperty("called").GetString()));

                // A call on a line the desk is not allowed on cannot be dropped through a line key it is allowed on.
                File.AppendAllText(control, "ring 2 0401234567\n");
                Until(() => Log(w).Any(l => l.Contains("TAPI-Ereignis · Device 2")), 15);
                var foreign = Log(w).First(l => l.Contains("TAPI-Ereignis · Device 2")).Split(new[] { "· Call " }, StringSplitOptions.None)[1];
                // Dropping that call through the allowed line key tapi:0 must be refused with an
                // error.
                desk.Send(new { type = "command", command = "drop", lineKey = "tapi:0", call = foreign });
                Assert.Contains("nicht zu dieser Leitung", desk.Next("error").GetProperty("message").GetString());
            });
        }
        finally { Environment.SetEnvironmentVariable("TAPI32_CONTROL", old); File.Delete(control); }
    }

    /// <summary>
    /// Workstation assignment: the matrix and a workstation's line list refuse a change that leaves a line without any
    /// workstation, and then no line has changed.
    /// </summary>
    [Fact]
    public void AssignmentLeavingALineWithoutWorkstationChangesNoLine()
    {
        WindowHost.Run(w =>
        {
            var cti = w.Edit.CtiServer;
            cti.Clients = [Account("A"), Account("B")];
            cti.Lines = [new CtiLineRule { DeviceId = 0, Name = "Zentrale", AllowedClients = "A" }, new CtiLineRule { DeviceId = 1, Name = "Vertrieb", AllowedClients = "B" }];
            w.OnDialog = f =>
            {
                // One handler serves both dialogs. In the matrix, workstation B is put on Zentrale
                // and taken off Vertrieb; in B's line list, the first line is checked and the
                // second unchecked. Either way Vertrieb is left with no workstation.
                if (WindowHost.All<DataGridView>(f).FirstOrDefault() is { } matrix) (matrix.Rows[0].Cells["C_B"].Value, matrix.Rows[1].Cells["C_B"].Value) = (true, false);
                if (WindowHost.All<CheckedListBox>(f).FirstOrDefault() is { } list) { list.SetItemChecked(0, true); list.SetItemChecked(1, false); }
                f.DialogResult = DialogResult.OK;
                return true;
            };
            // The refused change throws, and the check below shows both lines keep their old
            // AllowedClients.
            Assert.Contains("'Vertrieb' hat keinen Arbeitsplatz", Assert.Throws<InvalidOperationException>(() => w.Call("ConfigureClientLineMatrix")).Message);
            Assert.Equal(["A", "B"], cti.Lines.Select(l => l.AllowedClients));
            Assert.Contains("'Vertrieb' hätte keinen Arbeitsplatz", Assert.Throws<InvalidOperationException>(() => w.Call("SelectLinesForClient", cti.Clients[1])).Message);
            Assert.Equal(["A", "B"], cti.Lines.Select(l => l.AllowedClients));
        });
    }

    private static string State(JsonElement message) => message.GetProperty("call").GetProperty("state").GetString()!;

    /// <summary>
    /// Copies the window's CTI log under the window's own lock object, since the hub appends to it
    /// from elsewhere.
    /// </summary>
    private static string[] Log(WindowHost w) { lock (w.Get<object>("ctiLogHistoryGate")) return w.Get<Queue<string>>("ctiLogHistory").ToArray(); }

    private static void Until(Func<bool> done, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls while pumping UI messages and throws TimeoutException once the given seconds have
        // passed.
        while (!done()) { if (DateTime.UtcNow > end) throw new TimeoutException(); WindowHost.Pump(); }
    }

    /// <summary>
    /// Binds port 0 to learn a free UDP port, then releases it for the hub.
    /// </summary>
    private static int FreeUdpPort() { using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); return ((IPEndPoint)udp.Client.LocalEndPoint!).Port; }

    /// <summary>
    /// A workstation as the hub sees it: TLS (any certificate), one JSON object per line; like the CTI client it acks
    /// every call with the hub's own values and answers transport probes, so the hub's watchdog keeps it.
    /// </summary>
    private sealed class Desk : IDisposable
    {
        private readonly TcpClient tcp = new();
        private readonly StreamWriter writer;
        /// <summary>
        /// Filled by the reading task; Next and NextCall take from it.
        /// </summary>
        private readonly BlockingCollection<JsonElement> inbox = new();
        private readonly Action? idle;
        /// <summary>
        /// Completes when the hub closes the connection or reading fails.
        /// </summary>
        public readonly Task Closed;
        /// <summary>
        /// Set by Login from the "lines" message.
        /// </summary>
        public JsonElement Lines;

        public Desk(int port, Action? idle = null)
        {
            this.idle = idle;
            tcp.Connect(IPAddress.Loopback, port);
            // Accepts any server certificate, uses TLS 1.2 only and sends no client certificate.
            var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
            ssl.AuthenticateAsClient("127.0.0.1", null, SslProtocols.Tls12, false);
            // UTF8Encoding(false) writes no byte order mark, so the hub's first line starts
            // directly with JSON.
            writer = new StreamWriter(ssl, new UTF8Encoding(false)) { AutoFlush = true };
            var reader = new StreamReader(ssl, Encoding.UTF8);
            Closed = Task.Run(() =>
            {
                try
                {
                    for (string? line; (line = reader.ReadLine()) is not null;)
                    {
                        var m = JsonDocument.Parse(line).RootElement.Clone();
                        // Probes and calls are answered here, before queuing, so tests never have
                        // to send transport or event acks themselves.
                        if (m.GetProperty("type").GetString() == "transport_probe") Send(new { type = "transport_ack", nonce = m.GetProperty("nonce").GetString() });
                        if (m.GetProperty("type").GetString() == "call") { var c = m.GetProperty("call"); Send(new { type = "event_ack", callId = c.GetProperty("callId").GetString(), lineKey = c.GetProperty("lineKey").GetString(), state = c.GetProperty("state").GetString() }); }
                        // Every message is queued, including the probes already answered above.
                        inbox.Add(m);
                    }
                }
                catch (Exception) { }
            });
        }

        public static Desk Login(int port, CtiClientAccount account, Action? idle = null)
        {
            // The window's hub runs on its UI thread, so the handshake waits off it while that thread pumps.
            var connect = Task.Run(() => new Desk(port, idle));
            while (!connect.Wait(20)) idle?.Invoke();
            var desk = connect.Result;
            desk.Send(new { type = "hello", token = account.Token, name = account.Name, extension = "" });
            // After login the hub sends welcome, lines and phonebook_end in that order; messages
            // of other types in between are dropped by Next.
            desk.Next("welcome"); desk.Lines = desk.Next("lines").GetProperty("lines"); desk.Next("phonebook_end");
            return desk;
        }

        /// <summary>
        /// Locked because the reading task sends acks while the test thread sends commands.
        /// </summary>
        public void Send(object value) { lock (writer) writer.WriteLine(CtiProtocol.Serialize(value)); }

        /// <summary>
        /// Discards call messages for other lines or states; each Next still times out after 15
        /// seconds.
        /// </summary>
        public JsonElement NextCall(string lineKey, string state)
        {
            while (true)
            {
                var call = Next("call").GetProperty("call");
                if (call.GetProperty("lineKey").GetString() == lineKey && call.GetProperty("state").GetString() == state) return call;
            }
        }

        public JsonElement Next(string type)
        {
            var end = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < end)
            {
                // Messages of other types are thrown away; the queue is polled every 50 ms, and
                // idle runs between polls.
                if (inbox.TryTake(out var m, 50) && m.GetProperty("type").GetString() == type) return m;
                idle?.Invoke();
            }
            throw new TimeoutException("keine Nachricht " + type);
        }

        /// <summary>
        /// Closing the socket ends the reading task, which completes Closed.
        /// </summary>
        public void Dispose() => tcp.Dispose();
    }
}
