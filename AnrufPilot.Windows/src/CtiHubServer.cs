/*
 * Runs a TLS-over-TCP hub for desk clients on the local network, plus a UDP responder that answers
 * discovery requests. Each accepted connection must open with a JSON "hello" that matches an
 * enabled client account; it then becomes a ClientSession in the shared clients dictionary and
 * receives its line list, the phonebook and call events. PublishCall maps a call event to a
 * configured line, keeps the incoming caller text stable and hands the event to every session
 * allowed on that line. Each session's Send passes the event through TransformOutboundForClient,
 * which uses callOwners and pendingOwnersByLine to keep connected and held states away from desks
 * that are not the owner. StartAsync must run before any traffic, a watchdog method drops hung
 * sessions so clients reconnect, and Dispose cancels the loops and closes every session.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

internal sealed class CtiHubServer : IDisposable
{
    /// <summary>
    /// Not readonly because UpdateSettings swaps in a whole new object; methods that need several
    /// values from one message copy the reference into a local first, so they read one consistent
    /// snapshot.
    /// </summary>
    private CtiServerSettings settings;
    private readonly X509Certificate2 certificate;
    private readonly CancellationTokenSource cts = new();
    private readonly ConcurrentDictionary<Guid, ClientSession> clients = new();
    /// <summary>
    /// Maps CallId to the first non-empty formatted incoming caller. Keys compare ordinally and
    /// case-sensitively, unlike the two owner maps below.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> stableIncomingCallers = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps CallId to the name of the client that owns the call; it is filled by command intents,
    /// physical-answer detection or the single-recipient rule in ResolveOwner.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> callOwners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a line key to an owner intent, so a later event with a different CallId on that line
    /// can still be attributed; entries older than 15 seconds are dropped in ResolveOwner.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingOwner> pendingOwnersByLine = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Volatile because it is toggled from outside while sends on other threads read it in
    /// TransformOutboundForClient and ShouldReplayToClient.
    /// </summary>
    private volatile bool separateConnectedStatePerClient = true;
    private TcpListener? listener;
    private UdpClient? discovery;
    private Task? acceptTask;
    private Task? discoveryTask;
    public event Action<string>? Log;
    public event Action<IReadOnlyList<CtiClientPresence>>? ClientsChanged;
    public event Action<ClientSession, JsonElement>? Command;
    public event Action<ClientSession>? ClientReady;

    public CtiHubServer(CtiServerSettings settings, X509Certificate2 certificate)
    {
        // Cloned so that later changes to the caller's settings object do not reach the hub unless
        // passed through UpdateSettings.
        this.settings = Json.Clone(settings);
        this.certificate = certificate;
    }

    public void UpdateSettings(CtiServerSettings value)
    {
        // The listener and the discovery socket are already bound, so the new object keeps the
        // current bind address, port and discovery port; new values for these three are ignored.
        var updated = Json.Clone(value);
        var current = settings;
        updated.BindAddress = current.BindAddress;
        updated.Port = current.Port;
        updated.DiscoveryPort = current.DiscoveryPort;
        settings = updated;
        // Not awaited: every connected session gets its line list resent in the background, and
        // failures are only logged.
        _ = RefreshClientLinesAsync();
    }

    private async Task RefreshClientLinesAsync()
    {
        // Snapshot so that sessions joining or leaving during the awaits do not disturb the loop;
        // one failing client is logged and the rest still get their update.
        foreach (var client in clients.Values.ToArray())
        {
            try { await SendLines(client, CancellationToken.None); }
            catch (Exception ex) { Log?.Invoke($"Leitungsfreigabe für {client.Name} konnte nicht aktualisiert werden: {ex.Message}"); }
        }
    }

    public async Task StartAsync()
    {
        // An empty or unparsable bind address falls back to listening on all interfaces.
        var bind = IPAddress.TryParse(settings.BindAddress, out var parsed) ? parsed : IPAddress.Any;
        listener = new TcpListener(bind, settings.Port);
        listener.Start();
        // Neither loop is awaited; both run until cts is cancelled in Dispose.
        acceptTask = AcceptLoop(cts.Token);
        discovery = new UdpClient(new IPEndPoint(IPAddress.Any, settings.DiscoveryPort)) { EnableBroadcast = true };
        discoveryTask = DiscoveryLoop(cts.Token);
        await Task.CompletedTask;
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Handle is not awaited, so connections are served concurrently; Handle catches
                // its own exceptions.
                var tcp = await listener!.AcceptTcpClientAsync(ct);
                _ = Handle(tcp, ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log?.Invoke($"Clientannahme: {ex.Message}");
                // Other accept failures pause for 500 ms so a failing listener does not spin; the
                // delay's cancellation on shutdown is swallowed.
                try { await Task.Delay(500, ct); } catch { }
            }
        }
    }

    private async Task Handle(TcpClient tcp, CancellationToken serverCt)
    {
        // Key of this connection in clients; the finally block removes it whether or not login
        // succeeded.
        var id = Guid.NewGuid();
        ClientSession? session = null;
        NetworkStream? network = null;
        SslStream? ssl = null;
        StreamReader? reader = null;
        StreamWriter? writer = null;
        try
        {
            // The address check runs before TLS. A rejected peer lands in the catch block with
            // writer still null, so it is only logged and no error frame is sent.
            var remoteAddress = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
            if (!CtiProtocol.IsPrivateOrLoopback(remoteAddress))
                throw new InvalidOperationException("CTI-Verbindungen sind nur aus dem lokalen Netz erlaubt.");

            tcp.NoDelay = true;
            network = tcp.GetStream();
            // leaveInnerStreamOpen is false, so disposing ssl also closes the network stream.
            ssl = new SslStream(network, false);
            // The 10-second limit applies to the TLS handshake and the first message. After login, reads wait on
            // the server token alone, and idle desks are left to the transport watchdog.
            using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
            handshakeCts.CancelAfter(TimeSpan.FromSeconds(10));
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, handshakeCts.Token);
            // Reader and writer leave ssl open; the finally block disposes each layer itself. The
            // writer's encoding emits no byte order mark, and AutoFlush pushes every message out
            // at once.
            reader = new StreamReader(ssl, Encoding.UTF8, false, 8192, true);
            writer = new StreamWriter(ssl, new UTF8Encoding(false), 8192, true) { AutoFlush = true };
            // A null result means the peer closed the stream before sending anything, which counts
            // as a failed login.
            var first = await CtiProtocol.ReadAsync(reader, handshakeCts.Token) ?? throw new InvalidOperationException("Keine Anmeldung vom CTI-Client erhalten.");
            var type = first.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            // A probe is answered with the server name, port and certificate fingerprint. The
            // method then returns without registering a session, so the finally block closes the
            // connection.
            if (type == "probe")
            {
                await CtiProtocol.WriteAsync(writer, new { type = "probe", product = "FL AnrufPilot CTI", server = settings.ServerName, port = settings.Port, version = "1.10.22", tls = true, fingerprint = CertificateIdentity.Fingerprint(certificate) }, serverCt);
                return;
            }
            if (type != "hello") throw new InvalidOperationException("Ungültige CTI-Anmeldung.");

            var supplied = first.TryGetProperty("token", out var tokenValue) ? tokenValue.GetString() ?? "" : "";
            var requestedName = (first.TryGetProperty("name", out var nameValue) ? nameValue.GetString() ?? "" : "").Trim();
            // The name is trimmed and must be 1 to 80 characters long.
            if (requestedName.Length is < 1 or > 80)
                throw new InvalidOperationException("Arbeitsplatzname fehlt oder ist ungültig.");

            var currentSettings = settings;
            // The account must be enabled and its name must match case-insensitively; the token
            // goes through FixedEquals. An unknown name and a wrong token produce the same error.
            var account = currentSettings.Clients.FirstOrDefault(x =>
                x.Enabled &&
                x.Name.Equals(requestedName, StringComparison.OrdinalIgnoreCase) &&
                FixedEquals(x.Token, supplied));
            if (account is null)
                throw new InvalidOperationException($"Arbeitsplatz '{requestedName}' oder Kopplungsschlüssel ist nicht gültig. Im AnrufPilot unter CTI-Zentrale den Arbeitsplatz auswählen, Kopplungscode neu kopieren und erneut einfügen.");

            var extension = (first.TryGetProperty("extension", out var extensionValue) ? extensionValue.GetString() ?? "" : "").Trim();
            // A configured FixedExtension overrides whatever extension the client reported.
            if (!string.IsNullOrWhiteSpace(account.FixedExtension)) extension = account.FixedExtension;
            var name = account.Name;
            // Passing TransformOutboundForClient makes every later Send on this session apply the
            // ownership filter.
            session = new ClientSession(id, name, extension, remoteAddress.ToString(), writer, tcp, TransformOutboundForClient);
            // The session is registered before its lines are sent, but its allowed sets start
            // empty, so CanReceive rejects every call until SendLines fills them.
            clients[id] = session;
            NotifyClients();
            Log?.Invoke($"Client angemeldet: {name} ({remoteAddress})");

            // Order: welcome, then lines (which also set the allowed lines), then the phonebook,
            // and only then ClientReady, so subscribers act on a client that already knows its
            // lines.
            await session.SendAsync(new { type = "welcome", server = currentSettings.ServerName, version = "1.10.22" }, serverCt);
            await SendLines(session, serverCt);
            await SendPhonebook(session, serverCt);
            ClientReady?.Invoke(session);
            while (!serverCt.IsCancellationRequested)
            {
                // Null marks end of stream; the loop ends and the finally block cleans up.
                var doc = await CtiProtocol.ReadAsync(reader, serverCt);
                if (doc is null) break;
                // Every inbound message counts as activity for the stale check in the watchdog.
                session.MarkInbound();
                // A missing or non-matching type falls through every branch, so unknown messages
                // are ignored.
                var command = doc.Value.TryGetProperty("type", out var commandType) ? commandType.GetString() : "";
                if (command == "ping") await session.SendAsync(new { type = "pong" }, serverCt);
                else if (command == "transport_ack")
                {
                    var nonce = doc.Value.TryGetProperty("nonce", out var n) ? n.GetString() ?? "" : "";
                    session.AcknowledgeProbe(nonce);
                }
                else if (command == "command") Command?.Invoke(session, doc.Value);
                else if (command == "phonebook_request") await SendPhonebook(session, serverCt);
                else if (command == "phonebook_upsert")
                {
                    var phone = doc.Value.TryGetProperty("phone", out var p) ? p.GetString() ?? "" : "";
                    var itemName = doc.Value.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
                    phone = CtiDialPlan.Normalize(phone, 0, null, "49");
                    itemName = itemName.Trim();
                    // After normalization the phone number must have at least 5 characters, and
                    // the trimmed name 2 to 150.
                    if (phone.Length < 5 || itemName.Length < 2 || itemName.Length > 150)
                    {
                        await session.SendAsync(new { type = "phonebook_result", ok = false, message = "Telefonbucheintrag ist ungültig." }, serverCt);
                    }
                    else
                    {
                        // The entry is stored, then broadcast to every session including the
                        // sender, and only then confirmed to the sender with the same entry.
                        CtiPhonebookBridge.Upsert(phone, itemName);
                        var saved = new CtiPhonebookEntry(phone, itemName, DateTimeOffset.Now);
                        await BroadcastPhonebookUpdateAsync(saved);
                        await session.SendAsync(new { type = "phonebook_result", ok = true, message = "Telefonbuch gespeichert.", entry = saved }, serverCt);
                        Log?.Invoke($"Telefonbuch aktualisiert: {session.Name} · {phone} · {itemName}");
                    }
                }
                else if (command == "event_ack")
                {
                    var acknowledgedCallId = doc.Value.TryGetProperty("callId", out var cid) ? cid.GetString() ?? "" : "";
                    var acknowledgedLineKey = doc.Value.TryGetProperty("lineKey", out var lk) ? lk.GetString() ?? "" : "";
                    var acknowledgedState = doc.Value.TryGetProperty("state", out var st) ? st.GetString() ?? "" : "";
                    // Removes the pending ack that TrackCallDelivery stored under the same callId,
                    // line key and state, which stops the ack timeout in the watchdog.
                    session.AcknowledgeCall(acknowledgedCallId, acknowledgedLineKey, acknowledgedState);
                    Log?.Invoke($"Client bestätigt Rufereignis: {session.Name} · {acknowledgedLineKey} · {acknowledgedState} · {acknowledgedCallId}");
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A registered session writes through its send gate, so the frame cannot interleave with a call being sent.
            try { var error = new { type = "error", message = ex.Message }; if (session is not null) await session.SendAsync(error, CancellationToken.None); else if (writer is not null) await CtiProtocol.WriteAsync(writer, error, CancellationToken.None); } catch { }
            Log?.Invoke($"CTI-Client abgewiesen/getrennt: {ex.Message}");
        }
        finally
        {
            // Removing the session first keeps new broadcasts away from it. Each layer is disposed
            // separately and quietly, because closing one may already have closed the next.
            clients.TryRemove(id, out _);
            try { reader?.Dispose(); } catch { }
            try { writer?.Dispose(); } catch { }
            try { ssl?.Dispose(); } catch { }
            try { network?.Dispose(); } catch { }
            try { tcp.Dispose(); } catch { }
            // This also runs for rejected or probe connections, so presence subscribers can be
            // notified although the list did not change.
            NotifyClients();
            if (session is not null) Log?.Invoke($"Client getrennt: {session.Name}");
        }
    }

    private async Task SendLines(ClientSession client, CancellationToken ct)
    {
        // Only enabled lines whose rules allow this client name are sent, each under the key
        // LineKeyOf derives.
        var lines = settings.Lines.Where(x => x.Enabled && x.Allows(client.Name)).Select(x => new CtiLineInfo(LineKeyOf(x), x.Source, x.DeviceId, x.Name, x.AutoAssistant, x.AllowedClients, x.AllowTakeover, x.AllowDial, x.AllowAnswer, x.AllowHangup)).ToArray();
        // The allowed sets are updated before the message is written, so CanReceive uses the new
        // lines at once.
        client.SetAllowedLines(lines);
        await client.SendAsync(new { type = "lines", lines }, ct);
    }

    private async Task SendPhonebook(ClientSession client, CancellationToken ct)
    {
        // The snapshot is sent framed as begin with a count, chunks of up to 100 entries, then end
        // with the same count. For 250 entries that is chunks of 100, 100 and 50; with 0 entries
        // only begin and end go out. The send gate is held per message, so other messages may come
        // between chunks.
        var items = CtiPhonebookBridge.Snapshot();
        await client.SendAsync(new { type = "phonebook_begin", count = items.Length }, ct);
        const int chunkSize = 100;
        for (var offset = 0; offset < items.Length; offset += chunkSize)
        {
            var chunk = items.Skip(offset).Take(chunkSize).ToArray();
            await client.SendAsync(new { type = "phonebook_chunk", contacts = chunk }, ct);
        }
        await client.SendAsync(new { type = "phonebook_end", count = items.Length }, ct);
    }

    private async Task BroadcastPhonebookUpdateAsync(CtiPhonebookEntry item)
    {
        foreach (var client in clients.Values.ToArray())
        {
            // CancellationToken.None still leaves the 8-second limit inside SendAsync in force.
            try { await client.SendAsync(new { type = "phonebook_update", contact = item }, CancellationToken.None); }
            catch (Exception ex) { Log?.Invoke($"Telefonbuch-Synchronisierung an {client.Name} fehlgeschlagen: {ex.Message}"); }
        }
    }

    public IReadOnlyList<string> RecipientsFor(CtiLineRule line)
    {
        // A synthetic ringing incoming event is used only to test line permissions through
        // CanReceive; nothing is sent.
        var probe = new CtiCallEvent("preview", LineKeyOf(line), line.DeviceId, line.Name, "Klingelt", "Eingehend", "", "", DateTimeOffset.Now);
        return clients.Values.Where(c => c.CanReceive(probe)).Select(c => c.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public IReadOnlyList<string> ConnectedClientNames()
        => clients.Values.Select(c => c.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Runs in the background; failures are logged per client.
    /// </summary>
    public void RefreshPhonebookForAllClients() => _ = RefreshPhonebookForAllClientsAsync();

    private async Task RefreshPhonebookForAllClientsAsync()
    {
        foreach (var client in clients.Values.ToArray())
        {
            try { await SendPhonebook(client, CancellationToken.None); }
            catch (Exception ex) { Log?.Invoke($"Telefonbuch-Neuladen an {client.Name} fehlgeschlagen: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Returns how many sessions the event was handed to; the per-session transform may still drop
    /// it for some of them. A line is looked up first by key, then by TAPI device id, then by line
    /// name, and 0 is returned when none is enabled.
    /// </summary>
    public int PublishCall(CtiCallEvent call)
    {
        var normalizedKey = (call.LineKey ?? "").Trim();
        var lineRule = settings.Lines.FirstOrDefault(x => x.Enabled && string.Equals(LineKeyOf(x).Trim(), normalizedKey, StringComparison.OrdinalIgnoreCase));
        if (lineRule is null && call.DeviceId >= 0)
            lineRule = settings.Lines.FirstOrDefault(x => x.Enabled && x.Source.Equals("TAPI", StringComparison.OrdinalIgnoreCase) && x.DeviceId == call.DeviceId);
        if (lineRule is null && !string.IsNullOrWhiteSpace(call.LineName))
            lineRule = settings.Lines.FirstOrDefault(x => x.Enabled && x.Name.Equals(call.LineName, StringComparison.OrdinalIgnoreCase));
        if (lineRule is null)
        {
            Log?.Invoke($"CTI-Ruf NICHT verteilt: keine aktive Leitung passend zu '{call.LineKey}' / Device {call.DeviceId} / '{call.LineName}'.");
            return 0;
        }
        var effectiveCaller = call.Caller;
        if (call.Direction.Equals("Eingehend", StringComparison.OrdinalIgnoreCase))
        {
            var displayCaller = CtiNumberFormat.Apply(effectiveCaller, settings.IncomingRemoveLeading, settings.IncomingAddPrefix);
            // With PreserveInitialIncomingCaller on, the first non-empty formatted caller for a
            // CallId is kept: if ringing showed "0301234" and a later event for the same call
            // reports another number, clients still see "0301234". An empty caller falls back to
            // the stored one.
            if (settings.PreserveInitialIncomingCaller)
            {
                if (!string.IsNullOrWhiteSpace(displayCaller)) effectiveCaller = stableIncomingCallers.GetOrAdd(call.CallId, displayCaller);
                else if (stableIncomingCallers.TryGetValue(call.CallId, out var stableCaller)) effectiveCaller = stableCaller;
            }
            else effectiveCaller = displayCaller;
        }
        // The event is rewritten to the matched rule's key, device id and name, so permission
        // checks and clients see the configured line however the source named it.
        var effective = call with { LineKey = LineKeyOf(lineRule), DeviceId = lineRule.DeviceId, LineName = lineRule.Name, Caller = effectiveCaller };
        // Only line permissions filter here; ownership filtering happens later, per session,
        // inside Send.
        var recipients = clients.Values.Where(c => c.CanReceive(effective)).ToArray();
        Log?.Invoke($"CTI-Ruf verteilen: {effective.LineKey} · {effective.State} · {effective.Direction} · {effective.Caller} → {recipients.Length}/{clients.Count} Client(s){(recipients.Length == 0 ? "" : ": " + string.Join(", ", recipients.Select(x => x.Name)))}");
        foreach (var client in recipients)
            client.Send(new { type = "call", call = effective }, ex => Log?.Invoke($"CTI-Ruf an {client.Name} fehlgeschlagen: {ex.Message}"));
        // Den gemerkten Anrufer nach einem Endzustand verwerfen, damit eine
        // später wiederverwendete CallID keine alte Identität weiterverteilt.
        if (call.Direction.Equals("Eingehend", StringComparison.OrdinalIgnoreCase) && IsTerminalState(call.State))
            stableIncomingCallers.TryRemove(call.CallId, out _);
        return recipients.Length;
    }

    /// <summary>
    /// An explicit LineKey wins. Otherwise SIP rules use "sip:" plus ConnectionId and all other
    /// sources use "tapi:" plus DeviceId; a rule with DeviceId 3 and no LineKey gives "tapi:3".
    /// </summary>
    public static string LineKeyOf(CtiLineRule x) => !string.IsNullOrWhiteSpace(x.LineKey) ? x.LineKey : (x.Source.Equals("SIP", StringComparison.OrdinalIgnoreCase) ? "sip:" + x.ConnectionId : "tapi:" + x.DeviceId);

    public void SetSeparateConnectedStatePerClient(bool enabled) => separateConnectedStatePerClient = enabled;

    /// <summary>
    /// At is UTC and is compared with UtcNow in ResolveOwner for the 15-second window.
    /// </summary>
    private sealed record PendingOwner(string ClientName, string CallId, string Caller, DateTimeOffset At);

    /// <summary>
    /// Merkt die vom Arbeitsplatz ausgelöste Übernahme bereits beim Senden des Befehls vor,
    /// zusätzlich kurzzeitig je Leitung, falls die spätere CallID abweicht.
    /// </summary>
    public void MarkCallOwnerIntent(string callId, string lineKey, string clientName, string caller = "")
    {
        callId = (callId ?? "").Trim();
        lineKey = (lineKey ?? "").Trim();
        clientName = (clientName ?? "").Trim();
        // A blank call id or client name records nothing. A line entry overwrites any earlier
        // intent on the same line.
        if (callId.Length == 0 || clientName.Length == 0) return;
        callOwners[callId] = clientName;
        if (lineKey.Length > 0) pendingOwnersByLine[lineKey] = new PendingOwner(clientName, callId, caller ?? "", DateTimeOffset.UtcNow);
        Log?.Invoke($"CTI-Arbeitsplatztrennung: Übernahme vorgemerkt · {clientName} · Call {callId}");
    }

    /// <summary>
    /// Removes the exact owner entry and every pending line entry that matches both filters given;
    /// an empty filter matches all, so with both empty every pending entry is removed.
    /// </summary>
    public void ClearCallOwnerIntent(string callId, string clientName = "")
    {
        callId = (callId ?? "").Trim();
        if (callId.Length > 0) callOwners.TryRemove(callId, out _);
        foreach (var pair in pendingOwnersByLine.ToArray())
        {
            if ((callId.Length != 0 && !pair.Value.CallId.Equals(callId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(clientName) && !pair.Value.ClientName.Equals(clientName, StringComparison.OrdinalIgnoreCase))) continue;
            pendingOwnersByLine.TryRemove(pair.Key, out _);
        }
    }

    /// <summary>
    /// Ordnet einen physisch verbundenen Ruf anhand der ConnectedID (oder ersatzweise des Namens)
    /// eindeutig einem Arbeitsplatz als Besitzer zu.
    /// </summary>
    public bool MarkPhysicalConnectedParty(string callId, string lineKey, string connectedNumber, string connectedName = "")
    {
        callId = (callId ?? "").Trim();
        lineKey = (lineKey ?? "").Trim();
        connectedNumber = (connectedNumber ?? "").Trim();
        connectedName = (connectedName ?? "").Trim();
        if (callId.Length == 0) return false;

        // DeviceId -1 means only line-key permissions decide which clients are candidates.
        var broadPresenceEvent = new CtiCallEvent(callId, lineKey, -1, "", "Verbunden", "Eingehend", "", "", DateTimeOffset.Now);
        var broadHumanClients = clients.Values.Where(c => c.CanReceive(broadPresenceEvent)).ToArray();
        // Matching by the connected number comes first; the name is tried only when the number
        // gives zero matches or several.
        var matches = broadHumanClients.Where(c => MatchesExtension(c, connectedNumber)).ToArray();
        if (matches.Length != 1 && connectedName.Length > 0)
            matches = broadHumanClients.Where(c => MatchesExtension(c, connectedName)).ToArray();
        if (matches.Length != 1)
        {
            Log?.Invoke($"CTI-Arbeitsplatztrennung: physisch verbunden, Besitzer nicht eindeutig · Call {callId} · ConnectedID '{connectedNumber}' · Name '{connectedName}' · Kandidaten {broadHumanClients.Length}");
            return false;
        }

        // A unique match becomes the owner, and any pending intent on the line is dropped because
        // the physical answer settles it.
        callOwners[callId] = matches[0].Name;
        if (lineKey.Length > 0) pendingOwnersByLine.TryRemove(lineKey, out _);
        Log?.Invoke($"CTI-Arbeitsplatztrennung: physische Annahme erkannt · {matches[0].Name} (Nebenstelle {matches[0].Extension}) · ConnectedID '{connectedNumber}' · Call {callId}");
        return true;
    }

    private static bool IsConnectedState(string state) => state.Equals("Verbunden", StringComparison.OrdinalIgnoreCase) || state.Equals("Angenommen", StringComparison.OrdinalIgnoreCase);

    private static bool IsOwnerOnlyState(string state)
        => IsConnectedState(state) || state.Equals("Gehalten", StringComparison.OrdinalIgnoreCase) || state.Equals("Verbindungsaufbau", StringComparison.OrdinalIgnoreCase);

    private static bool IsTerminalState(string state)
        => state.Equals("Beendet", StringComparison.OrdinalIgnoreCase) || state.Equals("Getrennt", StringComparison.OrdinalIgnoreCase)
        || state.Equals("Abgebrochen", StringComparison.OrdinalIgnoreCase) || state.Equals("Fehler", StringComparison.OrdinalIgnoreCase)
        || state.Equals("Idle", StringComparison.OrdinalIgnoreCase) || state.Equals("Frei", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the owner in three steps (exact CallId, recent line intent, single recipient); in
    /// every step the owner must be one of the current recipients.
    /// </summary>
    private string? ResolveOwner(CtiCallEvent call, ClientSession[] recipients)
    {
        // A recorded owner who is no longer a recipient, for example after disconnecting, is
        // passed over, and the later steps are tried.
        if (callOwners.TryGetValue(call.CallId, out var exact) && recipients.Any(x => x.Name.Equals(exact, StringComparison.OrdinalIgnoreCase))) return exact;
        var normalizedLineKey = (call.LineKey ?? "").Trim();
        if (normalizedLineKey.Length > 0 && pendingOwnersByLine.TryGetValue(normalizedLineKey, out var pending))
        {
            if (DateTimeOffset.UtcNow - pending.At <= TimeSpan.FromSeconds(15))
            {
                var pendingKey = CtiDialPlan.LookupKey(pending.Caller);
                var callKey = CtiDialPlan.LookupKey(call.Caller);
                // The intent applies when the call ids match, when either caller key is empty, or
                // when both keys are equal. Example: intent under call A, new event under call B
                // on the same line with the same caller key; B gets the owner and A's exact entry
                // is removed.
                if ((pending.CallId.Equals(call.CallId, StringComparison.OrdinalIgnoreCase) || pendingKey.Length == 0 || callKey.Length == 0 || pendingKey == callKey)
                    && recipients.Any(x => x.Name.Equals(pending.ClientName, StringComparison.OrdinalIgnoreCase)))
                {
                    callOwners[call.CallId] = pending.ClientName;
                    pendingOwnersByLine.TryRemove(normalizedLineKey, out _);
                    if (!pending.CallId.Equals(call.CallId, StringComparison.OrdinalIgnoreCase)) callOwners.TryRemove(pending.CallId, out _);
                    return pending.ClientName;
                }
            }
            else
                pendingOwnersByLine.TryRemove(normalizedLineKey, out _);
        }
        // Gibt es nur einen möglichen Empfänger, ist dieser der Besitzer.
        if (recipients.Length == 1) { callOwners[call.CallId] = recipients[0].Name; return recipients[0].Name; }
        return null;
    }

    /// <summary>
    /// Inspects the outgoing object by reflection: it must have a "type" property equal to "call"
    /// and a "call" property holding a CtiCallEvent. Any reflection error gives false.
    /// </summary>
    private static bool TryGetCall(object value, out CtiCallEvent call)
    {
        call = null!;
        try
        {
            var type = value.GetType();
            if (!string.Equals(type.GetProperty("type")?.GetValue(value)?.ToString(), "call", StringComparison.Ordinal)) return false;
            var candidate = type.GetProperty("call")?.GetValue(value) as CtiCallEvent;
            if (candidate is null) return false;
            call = candidate;
            return true;
        }
        catch { return false; }
    }

    // Filtert eingehende Rufzustände je Arbeitsplatz: Verbindungsaufbau, Verbunden und Gehalten
    // sieht nur der Besitzer. Andere Arbeitsplätze erhalten bei Verbunden ein Beendet-Ereignis,
    // sonst nichts (null).
    private object? TransformOutboundForClient(ClientSession target, object value)
    {
        // When separation is off, or the message is not an incoming call event, it passes through
        // unchanged.
        if (!separateConnectedStatePerClient || !TryGetCall(value, out var call) || !call.Direction.Equals("Eingehend", StringComparison.OrdinalIgnoreCase)) return value;
        // End states clear the owner records for this call (a pending line entry only if its
        // CallId matches) and reach every recipient. The transform runs once per target, so the
        // clearing repeats without effect.
        if (IsTerminalState(call.State))
        {
            callOwners.TryRemove(call.CallId, out _);
            var key = (call.LineKey ?? "").Trim();
            if (key.Length > 0 && pendingOwnersByLine.TryGetValue(key, out var pending) && pending.CallId.Equals(call.CallId, StringComparison.OrdinalIgnoreCase))
                pendingOwnersByLine.TryRemove(key, out _);
            return value;
        }
        // Other states, such as ringing, go to every recipient.
        if (!IsOwnerOnlyState(call.State)) return value;

        var possibleRecipients = clients.Values.Where(c => c.CanReceive(call)).ToArray();
        // ResolveOwner may write to the owner maps, so the first target processed can settle
        // ownership for the ones after it.
        var owner = ResolveOwner(call, possibleRecipients);
        if (IsConnectedState(call.State))
        {
            // Nur der annehmende Arbeitsplatz sieht die aktive Verbindung;
            // alle anderen erhalten den Ruf als beendet.
            if (!string.IsNullOrWhiteSpace(owner) && target.Name.Equals(owner, StringComparison.OrdinalIgnoreCase)) return value;
            // Keeps the event's time and changes only its state, so the other desk sees the same
            // call ending.
            var endedByAnswerOn = call with { State = "Beendet", Time = call.Time };
            // The reply still has type "call", so TrackCallDelivery records an ack expected for
            // the Beendet state.
            return new { type = "call", call = endedByAnswerOn, notificationLine1 = "Anderweitig angenommen", notificationAutoCloseOutside = true };
        }
        // Verbindungsaufbau- und Halten-Zustände gehen nur an den Besitzer.
        if (string.IsNullOrWhiteSpace(owner) || !target.Name.Equals(owner, StringComparison.OrdinalIgnoreCase)) return null;
        return value;
    }

    /// <summary>
    /// Applies the same ownership rule as the transform but as a yes or no; non-owners get no
    /// replay of owner-only states rather than a synthesized end event.
    /// </summary>
    public bool ShouldReplayToClient(ClientSession client, CtiCallEvent call)
    {
        if (!separateConnectedStatePerClient || !call.Direction.Equals("Eingehend", StringComparison.OrdinalIgnoreCase) || !IsOwnerOnlyState(call.State)) return true;
        var recipients = clients.Values.Where(c => c.CanReceive(call)).ToArray();
        var owner = ResolveOwner(call, recipients);
        return !string.IsNullOrWhiteSpace(owner) && client.Name.Equals(owner, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Erkennt hängende Client-Verbindungen (lange Inaktivität, unbestätigte Rufzustellung,
    /// ausbleibende Antwort auf eine Transportprobe) und trennt sie, damit der Client neu verbindet.
    /// </summary>
    public async Task<IReadOnlyList<string>> CheckAndRepairClientTransportsAsync(int callAckTimeoutSeconds, int staleSeconds, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // Limits are clamped: an ack timeout of 2 becomes 5 seconds, a stale limit of 600 becomes
        // 300.
        var ackTimeout = TimeSpan.FromSeconds(Math.Clamp(callAckTimeoutSeconds, 5, 60));
        var staleTimeout = TimeSpan.FromSeconds(Math.Clamp(staleSeconds, 30, 300));
        // All sessions are checked in parallel. A session is probed only if it is not stale and
        // has no overdue ack, and the probe waits up to 6 seconds.
        var results = await Task.WhenAll(clients.Values.ToArray().Select(async client =>
        {
            string? reason = null;
            if (now - client.LastInboundUtc > staleTimeout)
                reason = $"seit {(now - client.LastInboundUtc).TotalSeconds:0}s keine Client-Aktivität";
            else if (client.OldestPendingCallAckUtc is { } oldest && now - oldest > ackTimeout)
                reason = $"Rufzustellung seit {(now - oldest).TotalSeconds:0}s nicht bestätigt";
            else
            {
                try
                {
                    if (!await client.ProbeAsync(TimeSpan.FromSeconds(6), ct)) reason = "Transportprobe ohne Antwort";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { reason = "Transportprobe fehlgeschlagen: " + ex.Message; }
            }
            if (reason is null) return (Name: (string?)null, Reason: (string?)null);
            Log?.Invoke($"CTI-Transport-Watchdog: {client.Name} wird neu verbunden · {reason}");
            // Closing the socket ends the session's read loop in Handle, whose finally block
            // removes the session.
            client.ForceDisconnect();
            return (client.Name, reason);
        }));
        // Distinct because one account may be connected more than once under the same name.
        return results.Where(x => x.Name is not null).Select(x => x.Name!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public int ForceReconnectAllClients(string reason)
    {
        var snapshot = clients.Values.ToArray();
        foreach (var client in snapshot)
        {
            Log?.Invoke($"CTI-Transport manuell neu verbinden: {client.Name} · {reason}");
            client.ForceDisconnect();
        }
        // Returns how many sessions were disconnected.
        return snapshot.Length;
    }

    /// <summary>
    /// Uses the same line lookup and caller handling as PublishCall, but for one session, and
    /// leaves the stored caller in place in every state. True means the event was handed to Send,
    /// where the transform may still drop it.
    /// </summary>
    public bool PublishCallToClient(ClientSession client, CtiCallEvent call)
    {
        var normalizedKey = (call.LineKey ?? "").Trim();
        var lineRule = settings.Lines.FirstOrDefault(x => x.Enabled && string.Equals(LineKeyOf(x).Trim(), normalizedKey, StringComparison.OrdinalIgnoreCase));
        if (lineRule is null && call.DeviceId >= 0) lineRule = settings.Lines.FirstOrDefault(x => x.Enabled && x.Source.Equals("TAPI", StringComparison.OrdinalIgnoreCase) && x.DeviceId == call.DeviceId);
        if (lineRule is null && !string.IsNullOrWhiteSpace(call.LineName)) lineRule = settings.Lines.FirstOrDefault(x => x.Enabled && x.Name.Equals(call.LineName, StringComparison.OrdinalIgnoreCase));
        if (lineRule is null) return false;

        var effectiveCaller = call.Caller;
        if (call.Direction.Equals("Eingehend", StringComparison.OrdinalIgnoreCase))
        {
            var displayCaller = CtiNumberFormat.Apply(effectiveCaller, settings.IncomingRemoveLeading, settings.IncomingAddPrefix);
            if (settings.PreserveInitialIncomingCaller)
            {
                if (!string.IsNullOrWhiteSpace(displayCaller)) effectiveCaller = stableIncomingCallers.GetOrAdd(call.CallId, displayCaller);
                else if (stableIncomingCallers.TryGetValue(call.CallId, out var stableCaller)) effectiveCaller = stableCaller;
            }
            else effectiveCaller = displayCaller;
        }
        var effective = call with { LineKey = LineKeyOf(lineRule), DeviceId = lineRule.DeviceId, LineName = lineRule.Name, Caller = effectiveCaller };
        if (!client.CanReceive(effective)) return false;
        client.Send(new { type = "call", call = effective }, ex => Log?.Invoke($"CTI-Ruf-Wiederholung an {client.Name} fehlgeschlagen: {ex.Message}"));
        Log?.Invoke($"CTI-Ruf nach Neuverbindung erneut zugestellt: {effective.LineKey} · {effective.State} · {effective.Caller} → {client.Name}");
        return true;
    }

    private async Task DiscoveryLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var request = await discovery!.ReceiveAsync(ct);
                var text = Encoding.ASCII.GetString(request.Buffer);
                // Only the exact ASCII request text is answered; anything else is ignored without
                // logging.
                if (text != "FL_ANRUFPILOT_CTI_DISCOVER_V1") continue;
                // Reads the current settings on each request, so a new server name appears without
                // a restart; the reply goes back to the sender's endpoint.
                var response = JsonSerializer.Serialize(new { product = "FL AnrufPilot CTI", server = settings.ServerName, port = settings.Port, version = "1.10.22", tls = true, fingerprint = CertificateIdentity.Fingerprint(certificate) });
                var bytes = Encoding.UTF8.GetBytes(response);
                await discovery.SendAsync(bytes, request.RemoteEndPoint, ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log?.Invoke($"CTI-Suche: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Sorted with the default string comparer, which is culture-sensitive, unlike the
    /// OrdinalIgnoreCase sorting of name lists above.
    /// </summary>
    private void NotifyClients() => ClientsChanged?.Invoke(clients.Values.Select(x => new CtiClientPresence(x.Name, x.Extension, x.RemoteAddress, x.Connected)).OrderBy(x => x.Name).ToList());
    /// <summary>
    /// Compares the UTF-8 bytes; when the lengths match, the time the comparison takes does not
    /// depend on where the bytes differ.
    /// </summary>
    private static bool FixedEquals(string a, string b)
    {
        var left = Encoding.UTF8.GetBytes(a);
        var right = Encoding.UTF8.GetBytes(b);
        return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
    }

    public void Dispose()
    {
        // Cancel first so both loops stop, then close the sockets; disposing each session closes
        // its connection, which ends its Handle loop, and the token source is disposed last.
        cts.Cancel();
        try { listener?.Stop(); } catch { }
        try { discovery?.Dispose(); } catch { }
        foreach (var client in clients.Values) client.Dispose();
        certificate.Dispose();
        cts.Dispose();
    }

    /// <summary>
    /// Compares both values' lookup keys: exactly, or by their last up to five characters when at
    /// least two can be compared. With keys "221" and "0301234221" three characters are compared,
    /// "221" equals "221", so it matches; a one-character key matches only exactly.
    /// </summary>
    internal static bool MatchesExtension(ClientSession client, string value)
    {
        var extension = CtiDialPlan.LookupKey(client.Extension);
        var candidate = CtiDialPlan.LookupKey(value);
        if (extension.Length == 0 || candidate.Length == 0) return false;
        if (extension == candidate) return true;
        // Vergleicht die letzten höchstens fünf Ziffern, mindestens aber zwei.
        var digits = Math.Min(5, Math.Min(extension.Length, candidate.Length));
        return digits >= 2 && extension[^digits..] == candidate[^digits..];
    }

    /// <summary>
    /// Per-connection state: a gated writer, the allowed line sets, call events waiting for acks,
    /// open transport probes and liveness timestamps.
    /// </summary>
    internal sealed class ClientSession : IDisposable
    {
        private readonly StreamWriter writer;
        /// <summary>
        /// Guards the two allowed sets, so CanReceive never sees the key set from one update with
        /// the device set from another.
        /// </summary>
        private readonly object lineGate = new();
        private readonly TcpClient tcp;
        private readonly Func<ClientSession, object, object?> outboundTransform;
        private readonly SemaphoreSlim sendGate = new(1, 1);
        /// <summary>
        /// Key "callId|linekey|state", with line key and state lower-cased, mapped to the UTC time
        /// the call event was queued.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTimeOffset> pendingCallAcks = new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> transportProbes = new(StringComparer.Ordinal);
        private HashSet<string> allowedLineKeys = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<int> allowedDeviceIds = new();
        /// <summary>
        /// Stored as tick counts so Interlocked can read and write them; both start at creation
        /// time, so a new session is not stale at once.
        /// </summary>
        private long lastInboundTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
        private long lastSuccessfulSendTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
        public Guid Id { get; }
        public string Name { get; }
        public string Extension { get; }
        public string RemoteAddress { get; }
        public DateTimeOffset Connected { get; } = DateTimeOffset.Now;
        public ClientSession(Guid id, string name, string extension, string remote, StreamWriter writer, TcpClient tcp, Func<ClientSession, object, object?> outboundTransform) { Id = id; Name = name; Extension = extension; RemoteAddress = remote; this.writer = writer; this.tcp = tcp; this.outboundTransform = outboundTransform; }
        public DateTimeOffset LastInboundUtc => new(Interlocked.Read(ref lastInboundTicks), TimeSpan.Zero);
        public DateTimeOffset LastSuccessfulSendUtc => new(Interlocked.Read(ref lastSuccessfulSendTicks), TimeSpan.Zero);
        /// <summary>
        /// With no pending acks the nullable Min yields null, which the watchdog treats as nothing
        /// overdue.
        /// </summary>
        public DateTimeOffset? OldestPendingCallAckUtc => pendingCallAcks.Values.Min(x => (DateTimeOffset?)x);
        public void MarkInbound() => Interlocked.Exchange(ref lastInboundTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);

        public void SetAllowedLines(IEnumerable<CtiLineInfo> lines)
        {
            var items = lines.ToArray();
            lock (lineGate)
            {
                // Entries with a blank key are left out of the key set and negative device ids out
                // of the device set.
                allowedLineKeys = items.Select(x => (x.LineKey ?? "").Trim()).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
                allowedDeviceIds = items.Where(x => x.DeviceId >= 0).Select(x => x.DeviceId).ToHashSet();
            }
        }

        /// <summary>
        /// A match on line key is enough; otherwise only a non-negative device id in the allowed
        /// set passes, so an event with an unknown key and DeviceId -1 is refused.
        /// </summary>
        public bool CanReceive(CtiCallEvent call)
        {
            lock (lineGate)
            {
                var normalizedKey = (call.LineKey ?? "").Trim();
                if (normalizedKey.Length > 0 && allowedLineKeys.Contains(normalizedKey)) return true;
                return call.DeviceId >= 0 && allowedDeviceIds.Contains(call.DeviceId);
            }
        }

        /// <summary>
        /// Example: ("A1 ", "TAPI:3", "Verbunden") gives "A1|tapi:3|verbunden"; the call id is
        /// trimmed but keeps its case.
        /// </summary>
        private static string AckKey(string callId, string lineKey, string state)
            => callId.Trim() + "|" + lineKey.Trim().ToLowerInvariant() + "|" + state.Trim().ToLowerInvariant();

        /// <summary>
        /// Sending the same key again overwrites its time, so the ack wait for that key restarts.
        /// </summary>
        private void TrackCallDelivery(object value)
        {
            try
            {
                var type = value.GetType();
                if (!string.Equals(type.GetProperty("type")?.GetValue(value)?.ToString(), "call", StringComparison.Ordinal)) return;
                if (type.GetProperty("call")?.GetValue(value) is CtiCallEvent call)
                    pendingCallAcks[AckKey(call.CallId, call.LineKey, call.State)] = DateTimeOffset.UtcNow;
            }
            catch { }
        }

        public void AcknowledgeCall(string callId, string lineKey, string state)
        {
            pendingCallAcks.TryRemove(AckKey(callId, lineKey, state), out _);
            MarkInbound();
        }

        public void AcknowledgeProbe(string nonce)
        {
            // An unknown or expired nonce is ignored, but the message still counts as activity.
            if (transportProbes.TryRemove(nonce, out var tcs)) tcs.TrySetResult(true);
            MarkInbound();
        }

        public async Task<bool> ProbeAsync(TimeSpan timeout, CancellationToken ct)
        {
            var nonce = Guid.NewGuid().ToString("N");
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so an ack that arrives very quickly still finds its
            // nonce.
            transportProbes[nonce] = tcs;
            try
            {
                await SendAsync(new { type = "transport_probe", nonce }, ct);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(timeout);
                // The timeout starts after the probe is written. It returns false on timeout and
                // rethrows when the caller's token is cancelled; a send failure propagates. The
                // finally block always removes the nonce.
                try { await tcs.Task.WaitAsync(wait.Token); return true; }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
            }
            finally { transportProbes.TryRemove(nonce, out _); }
        }

        public async Task SendAsync(object value, CancellationToken ct)
        {
            // The 8 seconds cover both waiting for the gate and writing.
            using var sendTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            sendTimeout.CancelAfter(TimeSpan.FromSeconds(8));
            var entered = false;
            try
            {
                await sendGate.WaitAsync(sendTimeout.Token);
                // Marks that the gate was taken, so the finally block releases only a gate this
                // call holds; a gate already disposed by Dispose is ignored.
                entered = true;
                await CtiProtocol.WriteAsync(writer, value, sendTimeout.Token);
                Interlocked.Exchange(ref lastSuccessfulSendTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Ein blockierter TLS-/TCP-Schreibkanal blockiert sonst die gesamte CTI-Zentrale.
                try { tcp.Dispose(); } catch { }
                throw new TimeoutException("CTI-Senden länger als 8 Sekunden blockiert; Verbindung wird neu aufgebaut.");
            }
            finally { if (entered) { try { sendGate.Release(); } catch (ObjectDisposedException) { } } }
        }

        /// <summary>
        /// Runs in the background and returns at once. The ack is tracked on the transformed
        /// message before the write, so an event whose write then fails still counts as
        /// unacknowledged.
        /// </summary>
        public void Send(object value, Action<Exception>? onError = null)
        {
            // Jeder Versand läuft über die Besitz-Transformation; null heißt: an diesen Client nicht senden.
            var transformed = outboundTransform(this, value);
            if (transformed is null) return;
            TrackCallDelivery(transformed);
            _ = SendSafeAsync(transformed, onError);
        }

        private async Task SendSafeAsync(object value, Action<Exception>? onError)
        {
            try { await SendAsync(value, CancellationToken.None); }
            catch (Exception ex)
            {
                // Any failed send closes the connection, so the client reconnects and Handle's
                // finally block removes the session.
                try { tcp.Dispose(); } catch { }
                onError?.Invoke(ex);
            }
        }

        public void ForceDisconnect()
        {
            // Shutting down both directions before disposing makes a pending read on the other
            // side of the connection end promptly.
            try { tcp.Client.Shutdown(SocketShutdown.Both); } catch { }
            try { tcp.Dispose(); } catch { }
        }

        public void Dispose()
        {
            ForceDisconnect();
            // A cancelled probe makes ProbeAsync's wait throw while the caller's token is not
            // cancelled, so it returns false instead of hanging until its timeout.
            foreach (var probe in transportProbes.Values) probe.TrySetCanceled();
            transportProbes.Clear();
            try { sendGate.Dispose(); } catch { }
        }
    }
}
