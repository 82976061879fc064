/*
 * Runs a configured call flow and hosts SIP reception for one phone-system connection. FlowRunner
 * walks flow nodes from the start node picked by Rules.StartNode and acts on each through ICall
 * until a transfer, a finished AI session, an unknown action, an empty target or 60 steps.
 * SetupGuide builds German setup instructions for a discovered system, with FRITZ!Box steps or
 * generic PBX steps. SipHost owns one UDP SIP transport, can register with the server, accepts
 * initial INVITEs from the server's resolved addresses within a concurrency limit, and runs each
 * accepted call through FlowRunner on a background task while recording it in the repository and
 * raising CallSignal events.
 */
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace AnrufPilot.Core;
/// <summary>
/// FlowRunner's KI case catches this exception and continues the flow at TargetNode instead of
/// ending the call.
/// </summary>
public sealed class FlowJumpException(string target)
    : Exception("Eingehende Taste wird zu einem anderen Ablaufpunkt geleitet.") { public string TargetNode { get; } = target; }
public static class FlowRunner
{
    /// <summary>
    /// The optional now fixes the time used to choose the start node and defaults to UtcNow. Each
    /// pass resolves one node and sets id to the next target; an empty or whitespace id ends the
    /// loop and hangs up.
    /// </summary>
    public static async Task RunAsync(Settings s, ICall call, Action<string> status, CancellationToken ct, DateTimeOffset? now = null)
    {
        string id = Rules.StartNode(s, now ?? DateTimeOffset.UtcNow);
        int hops = 0;
        // The post-increment allows at most 60 node visits, so a menu that keeps routing back to
        // itself hangs up after its 60th visit instead of looping forever.
        while (hops++ < 60 && !string.IsNullOrWhiteSpace(id))
        {
            ct.ThrowIfCancellationRequested();
            // A target that matches no node throws; inside SipHost that lands in the generic catch
            // and sets an error status.
            FlowNode n = s.Nodes.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("Ablaufziel fehlt: " + id);
            status(n.Name);
            switch (n.Action)
            {
                // Single throws when the announcement id is missing or appears more than once,
                // which aborts the flow; the Menü case behaves the same way.
                case NodeAction.Ansage: await call.PlayAsync(s.Announcements.Single(a => a.Id == n.AnnouncementId), ct); id = n.Next; break;
                case NodeAction.Warten: await Task.Delay(TimeSpan.FromSeconds(n.Seconds), ct); id = n.Next; break;
                case NodeAction.Menü:
                    // Clearing first means keys pressed during earlier steps cannot answer this
                    // menu.
                    call.ClearDigits();
                    await call.PlayAsync(s.Announcements.Single(a => a.Id == n.AnnouncementId), ct);
                    // A null result means no key arrived within n.Seconds, and the flow then goes
                    // to Failure.
                    char? digit = await call.WaitDigitAsync(TimeSpan.FromSeconds(n.Seconds), ct);
                    if (digit is char chosen)
                    {
                        // KI- und Menü-Tasten dürfen im Ablauf nicht unterschiedlich gewertet werden.
                        DtmfShortcut? shortcut = s.Assistant.DtmfShortcuts.FirstOrDefault(x =>
                            x.Enabled && x.Digit.Length == 1 && x.Digit[0] == chosen
                            && s.Nodes.Any(candidate => candidate.Id == x.TargetNode));
                        // An enabled one-character shortcut whose target node exists takes
                        // priority over the node's own mapping. For example, shortcut '9' to
                        // "support" sends key 9 to "support" even if n.Digit('9') names another
                        // node.
                        id = shortcut?.TargetNode ?? n.Digit(chosen);
                    }
                    else
                    {
                        id = n.Failure;
                    }
                    // A key with neither a shortcut nor a mapping falls back to Failure; if
                    // Failure is empty too, the loop ends and the call is hung up.
                    if (string.IsNullOrEmpty(id)) id = n.Failure;
                    break;
                case NodeAction.Weiterleiten:
                    // A successful transfer returns without calling Hangup, so the transferred
                    // call stays up.
                    if (await call.TransferAsync(n.Phone, ct)) { status("Weitergeleitet"); return; }
                    id = n.Failure; break;
                case NodeAction.KI:
                    // Only cancellation of ct is rethrown. Other exceptions, including
                    // cancellations from other tokens, route to Failure, and a FlowJumpException
                    // continues at its target.
                    try { await call.RunAiAsync(ct); }
                    catch (FlowJumpException jump) { status("Taste gewählt: " + jump.TargetNode); id = jump.TargetNode; break; }
                    // Host/Gateway durfen die aktuelle Sitzung abbrechen und vorhandene Fallback-Schritte verwenden.
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch { status("KI nicht verfügbar – Ersatzablauf"); id = n.Failure; break; }
                    // When the AI session ends normally, the method returns and skips the Hangup
                    // after the loop.
                    return;
                // Any other action value ends the call immediately.
                default: call.Hangup(); return;
            }
        }
        call.Hangup();
    }
}
public static class SetupGuide
{
    /// <summary>
    /// A Kind containing "FRITZ" in any letter case selects the FRITZ!Box text; every other kind
    /// gets the generic PBX text.
    /// </summary>
    public static string For(DiscoveredPhoneSystem d) => d.Kind.Contains("FRITZ", StringComparison.OrdinalIgnoreCase)
        ? Fritz(d) : KnownPbx(d);
    /// <summary>
    /// The verbatim interpolated string keeps its line breaks in the output and fills in the live
    /// TR-064 and call-monitor reachability.
    /// </summary>
    private static string Fritz(DiscoveredPhoneSystem d) => $@"Erkannt: {d.Name} · {d.Host}

1. FRITZ!Box öffnen und Telefonie → Telefoniegeräte → Neues Gerät wählen.
2. Telefon → LAN/WLAN (IP-Telefon) anlegen und als Namen z. B. „Demo AnrufPilot“ vergeben.
3. Eine eigene SIP-Nebenstelle mit eigenem Benutzernamen und starkem Passwort erzeugen. Nicht das FRITZ!Box-Administratorkennwort verwenden.
4. Festlegen, auf welche eingehenden Rufnummern der Assistent reagieren soll und welche Rufnummer für ausgehende/Weiterleitungsanrufe verwendet wird.
5. In AnrufPilot dieses Gerät als Anlage übernehmen. Danach nur SIP-Benutzer und SIP-Passwort eintragen.
6. Speichern → „Alles prüfen“ → Telefonie starten.
7. Von einem externen Telefon anrufen. Der KI-Assistent muss hörbar antworten.
8. Optional: Wer zusätzlich normale FRITZ!Box-Telefonate im Live-Monitor sehen möchte, kann später die FRITZ!Box-Zusatzanzeige (CallMonitor) aktivieren. Für KI und SIP ist sie nicht nötig.

Aktueller Erkennungsstand:
• TR-064: {(d.Tr064Reachable ? "erreichbar" : "nicht bestätigt")}
• optionale Zusatzanzeige 1012: {(d.CallMonitorOpen ? "erreichbar" : "nicht aktiv / nicht benötigt")}

Bei zwei FRITZ!Boxen diese Schritte für jede Box getrennt durchführen. Jede Box benötigt eine eigene SIP-Nebenstelle; AnrufPilot vergibt getrennte lokale SIP-Ports.";
    private static string KnownPbx(DiscoveredPhoneSystem d)
    {
        // An empty vendor is replaced with a note that the vendor could not be determined
        // reliably.
        string vendor = string.IsNullOrWhiteSpace(d.Vendor) ? "Hersteller nicht sicher erkennbar" : d.Vendor;
        string sip = d.SipReachable ? "SIP antwortet auf UDP 5060." : "SIP wurde auf UDP 5060 noch nicht bestätigt; Port/Transport kann abweichen oder eine Anmeldung erforderlich sein.";
        return $@"Erkannt: {d.Name} · {d.Host}
Herstellerhinweis: {vendor}
{sip}

1. In der Telefonanlage eine neue interne SIP-Nebenstelle für „Demo AnrufPilot“ anlegen.
2. Für diese Nebenstelle Benutzername, Passwort und Registrar/Anlagen-IP notieren.
3. Eingehende Rufnummer(n) auf diese Nebenstelle routen und ausgehende Wahlberechtigung erlauben.
4. Gerät in AnrufPilot übernehmen und Zugangsdaten eintragen.
5. Speichern → „Alles prüfen“ → Telefonie starten.
6. Mit einem externen Testanruf Ton in beide Richtungen, KI-Antwort und Weiterleitung testen.

Wenn die Anlage keine interne SIP-Nebenstelle bereitstellt, benötigt sie einen passenden SIP-Adapter/Gateway. Reine Anrufsignalisierung über TAPI transportiert keinen Gesprächston.

Wichtig: Der Herstellerhinweis stammt nur aus erreichbaren Netzwerk-/SIP-Merkmalen. Vor Änderungen immer Modell und vorhandene Telefoniekonfiguration in der Anlagenoberfläche prüfen.";
    }
}
/// <summary>
/// Without connectionSip, the repository's main SIP settings are used; the id and name tag every
/// call record and signal from this host.
/// </summary>
public sealed class SipHost(
    Repository repo,
    IAnnouncements announcements,
    IDispatch dispatch,
    ILicenseAccess? access = null,
    SipSettings? connectionSip = null,
    string connectionId = "primary",
    string connectionName = "Anlage 1") : IDisposable
{
    private readonly Repository repository = repo;
    private readonly IAnnouncements announcementSource = announcements;
    private readonly IDispatch dispatch = dispatch;
    private readonly ILicenseAccess license = access ?? new BasicLicense();
    /// <summary>
    /// This host's SIP values are written back into Settings.Sip in StartAsync and for each
    /// incoming call, so validation and calls use this connection's values.
    /// </summary>
    private readonly SipSettings sipSettings = Json.Clone(connectionSip ?? repo.Settings.Sip);
    public string ConnectionId { get; } = connectionId;
    public string ConnectionName { get; } = connectionName;
    private SIPSorcery.SIP.SIPTransport? transport;
    private SIPSorcery.SIP.App.SIPRegistrationUserAgent? registration;
    /// <summary>
    /// Holds the calls that are currently running, keyed by SIP Call-ID; ActiveCalls counts them.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SipCall> calls = new();
    /// <summary>
    /// Diagnostics stay here after a call ends and are trimmed to the 20 newest finished calls when
    /// a new call is accepted.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CallDiagnostics> measurements = new();
    /// <summary>
    /// Ticks of the last registration result, or 0 when there is none; it is read and written with
    /// Interlocked.
    /// </summary>
    private long registrationCheckedTicks;
    /// <summary>
    /// Zero means no response was received, and ConnectionState reports that as null.
    /// </summary>
    private int registrationCode;
    /// <summary>
    /// Filled from the server's DNS addresses in StartAsync; requests from any other address are
    /// ignored.
    /// </summary>
    private HashSet<IPAddress> allowed = [];
    private readonly object acceptGate = new();
    /// <summary>
    /// Call-IDs reserved under acceptGate, from accepting the INVITE until the call task finishes;
    /// they count toward the concurrency limit.
    /// </summary>
    private readonly HashSet<string> incoming = [];
    /// <summary>
    /// Set by Dispose; while true, SetReady reports not ready and new INVITEs get Busy Here.
    /// </summary>
    private bool stopping;
    public event Action<CallSignal>? CallSignal;
    public bool Ready { get; private set; }
    public event Action<string>? Status;
    public event Action<bool>? ReadyChanged;
    public int ActiveCalls => calls.Count;
    public SipConnectionState ConnectionState
    {
        get
        {
            long checkedAt = Interlocked.Read(ref registrationCheckedTicks);
            // Registered counts only when Ready is true and a registration agent exists, so a host
            // running without registration never shows as registered.
            return new SipConnectionState(transport != null, Ready && registration != null,
                checkedAt <= 0 ? null : new DateTimeOffset(checkedAt, TimeSpan.Zero),
                registrationCode == 0 ? null : registrationCode);
        }
    }
    // Messdaten werden nur im Arbeitsspeicher aufbewahrt.
    public IReadOnlyList<CallMeasurement> Measurements => measurements.Values.Select(m => m.Snapshot()).OrderByDescending(m => m.Started).ToList();
    public async Task StartAsync(CancellationToken ct)
    {
        // A second call while the transport exists does nothing.
        if (transport != null) return;
        Settings s = repository.Settings;
        s.Sip = Json.Clone(sipSettings);
        // A further connection now stands in s.Sip; its own entry would count its port twice.
        s.AdditionalConnections.RemoveAll(x => x.Id == ConnectionId);
        List<string> problems = Rules.Validate(s);
        if (problems.Count > 0) throw new InvalidOperationException(string.Join("\n", problems));
        if (string.IsNullOrWhiteSpace(s.Sip.Server)) throw new InvalidOperationException("Router-IP oder SIP-Server fehlt. Unter Einrichtung den Zugang eintragen und Verbindung prüfen.");
        // Only the host part of Server is resolved, and ct can cancel a slow lookup.
        var addresses = await Dns.GetHostAddressesAsync(ServerHost(s.Sip.Server)).WaitAsync(ct);
        allowed = [.. addresses];
        // BindAddress must be a literal IP address; host names are rejected.
        if (!IPAddress.TryParse(s.Sip.BindAddress, out IPAddress? local)) throw new InvalidOperationException("Lokale IP ist ungültig.");
        // Resetting here lets the host start again after a Dispose.
        stopping = false;
        registrationCode = 0;
        Interlocked.Exchange(ref registrationCheckedTicks, 0);
        SIPSorcery.SIP.SIPTransport chosenTransport = new();
        // Eine feste SIP-Nebenstelle muss auf dem in AnrufPilot eingestellten Port antworten können.
        chosenTransport.AddSIPChannel(new SIPSorcery.SIP.SIPUDPChannel(new IPEndPoint(local, s.Sip.LocalPort), false));
        transport = chosenTransport;
        chosenTransport.SIPTransportRequestReceived += OnRequest;
        if (s.Sip.Register)
        {
            if (string.IsNullOrWhiteSpace(s.Sip.User) || string.IsNullOrWhiteSpace(s.Sip.Password))
            { Dispose(); throw new InvalidOperationException("SIP-Benutzer und Passwort fehlen."); }
            registration = new SIPSorcery.SIP.App.SIPRegistrationUserAgent(chosenTransport, s.Sip.User, s.Sip.Password, s.Sip.Server, 120, 60, 300, 3, true, false);
            // Successful, failed and temporarily failed registrations all pass through
            // RegistrationState, which records the time and the status code.
            registration.RegistrationSuccessful += (_, r) => RegistrationState(true, r, "SIP angemeldet – Anrufe können angenommen werden");
            registration.RegistrationFailed += (_, r, _) => RegistrationState(false, r, "SIP-Anmeldung fehlgeschlagen");
            registration.RegistrationTemporaryFailure += (_, r, _) => RegistrationState(false, r, "SIP-Verbindung unterbrochen – erneute Anmeldung läuft");
            registration.RegistrationRemoved += (_, _) => SetReady(false, "SIP abgemeldet");
            registration.Start();
            Status?.Invoke("SIP-Anmeldung läuft …");
        }
        else SetReady(true, "SIP-Empfang aktiv (ohne Registrierung)");
    }
    /// <summary>
    /// For example, "sip:pbx.local:5060;transport=udp" becomes "pbx.local:5060" after the prefix
    /// and parameters are removed, and the Uri parse then yields "pbx.local". If parsing fails, the
    /// trimmed text is returned as it is.
    /// </summary>
    private static string ServerHost(string server)
    {
        string trimmed = server.Trim().Replace("sip:", "").Replace("sips:", "");
        int cut = trimmed.IndexOf(';'); if (cut >= 0) trimmed = trimmed[..cut];
        return Uri.TryCreate("http://" + trimmed, UriKind.Absolute, out Uri? u) ? u.Host : trimmed;
    }
    /// <summary>
    /// ReadyChanged fires on every call, even when the value does not change.
    /// </summary>
    private void SetReady(bool ready, string message) { Ready = ready && !stopping; Status?.Invoke(message); ReadyChanged?.Invoke(Ready); }
    private void RegistrationState(bool ready, SIPSorcery.SIP.SIPResponse? response, string message)
    {
        Interlocked.Exchange(ref registrationCheckedTicks, DateTimeOffset.UtcNow.Ticks);
        registrationCode = response == null ? 0 : (int)response.Status;
        // A failure with no response asks for server, port and firewall checks; otherwise the SIP
        // code and its hint are appended, for example "· SIP 403. …".
        SetReady(ready, message + (ready ? "" : response == null ? ". Server, UDP-Port und Firewall prüfen." : " · SIP " + registrationCode + ". " + ConnectionDiagnostics.ResponseHint(registrationCode)));
    }
    private async Task OnRequest(SIPSorcery.SIP.SIPEndPoint local, SIPSorcery.SIP.SIPEndPoint remote, SIPSorcery.SIP.SIPRequest request)
    {
        // Requests arriving before StartAsync or from addresses outside allowed are dropped
        // without any response.
        if (transport == null || !allowed.Contains(remote.Address)) return;
        // OPTIONS probes from the server get 200 OK, so the server sees this endpoint as alive.
        if (request.Method == SIPSorcery.SIP.SIPMethodsEnum.OPTIONS) { await transport.SendResponseAsync(SIPSorcery.SIP.SIPResponse.GetResponse(request, SIPSorcery.SIP.SIPResponseStatusCodesEnum.Ok, null), false); return; }
        // An INVITE that already carries a To tag belongs to an existing dialog and is ignored
        // here, as is every other method.
        if (request.Method != SIPSorcery.SIP.SIPMethodsEnum.INVITE || !string.IsNullOrEmpty(request.Header.To.ToTag)) return;
        // Wiederholte INVITEs und nebenläufige Anlagen dürfen Sitzungen nicht
        // doppelt starten oder das dafür in der Lizenz festgelegte Limit überschreiten.
        bool rejectBusy;
        lock (acceptGate)
        {
            // A retransmitted INVITE for a Call-ID already reserved is dropped silently.
            if (incoming.Contains(request.Header.CallId)) return;
            // The limit is MaxConcurrentCalls when the license allows multi-call and 1 otherwise.
            // With a limit of 1 and one call reserved, the next INVITE gets 486 Busy Here.
            rejectBusy = stopping || incoming.Count >= (license.Allows("multi-call") ? sipSettings.MaxConcurrentCalls : 1);
            if (!rejectBusy) incoming.Add(request.Header.CallId);
        }
        if (rejectBusy)
        {
            await transport.SendResponseAsync(SIPSorcery.SIP.SIPResponse.GetResponse(request, SIPSorcery.SIP.SIPResponseStatusCodesEnum.BusyHere, null), false);
            return;
        }
        Settings s = repository.Settings;
        s.Sip = Json.Clone(sipSettings);
        string caller = request.Header.From.FromURI.User ?? "Unterdrückt";
        string called = request.Header.To.ToURI.User ?? "";
        CallSignal?.Invoke(new CallSignal("SIP", ConnectionId, ConnectionName, request.Header.CallId, "Eingehend", "Klingelt", caller, called, DateTimeOffset.UtcNow));
        // When the direct flow is off, the call is still signalled as ringing, then rejected as
        // busy; its reservation is released and it is reported as ended after 0 seconds.
        if (!s.DirectSipFlowEnabled)
        {
            await transport.SendResponseAsync(SIPSorcery.SIP.SIPResponse.GetResponse(request, SIPSorcery.SIP.SIPResponseStatusCodesEnum.BusyHere, null), false);
            lock (acceptGate) incoming.Remove(request.Header.CallId);
            CallSignal?.Invoke(new CallSignal("SIP", ConnectionId, ConnectionName, request.Header.CallId, "Eingehend", "Beendet", caller, called, DateTimeOffset.UtcNow, 0));
            return;
        }
        SIPSorcery.SIP.App.SIPUserAgent ua = new(transport, null);
        SIPSorcery.SIP.App.SIPServerUserAgent uas = ua.AcceptCall(request);
        SipCall call = new(request.Header.CallId, caller, called, ua, s, repository, announcementSource, dispatch, transport, license, ConnectionId, ConnectionName, x => CallSignal?.Invoke(x));
        // The call is registered before its task starts, so Hangup and Dispose can reach it right
        // away.
        calls[call.Id] = call;
        measurements[call.Id] = call.Diagnostics;
        // Nur die letzten Messwerte behalten, aber aktuell laufende Anrufe schützen.
        foreach (CallMeasurement old in Measurements.Where(m => m.Ended).Skip(20))
            measurements.TryRemove(old.Id, out _);
        // The task is not awaited, so OnRequest returns at once; every exception is handled
        // inside.
        _ = Task.Run(async () =>
        {
            DateTimeOffset started = DateTimeOffset.UtcNow;
            repository.UpdateData(d => d.Calls.Add(new CallRecord { Id = call.Id, ConnectionId = ConnectionId, ConnectionName = ConnectionName,
                Direction = "Eingehend", LocalNumber = called, RemoteNumber = call.Caller,
                Caller = call.Caller, Status = "Klingelt" }));
            try
            {
                // A failed answer only sets a status, and the finally block still cleans up.
                if (!await ua.Answer(uas, call.Media)) { call.SetStatus("Annahme fehlgeschlagen"); return; }
                call.SetStatus("Verbunden"); call.StartMedia();
                await call.PrepareRecordingAsync(call.Token);
                await FlowRunner.RunAsync(s, call, x => call.SetStatus(x), call.Token);
            }
            catch (OperationCanceledException) { if (call.LimitReached) call.SetStatus("Gesprächslimit erreicht"); }
            catch (Exception) { call.SetStatus("Gesprächsfehler – Anlage/Verbindung prüfen"); }
            finally
            {
                // Removing the call and its reservation frees a slot for the next INVITE.
                call.Dispose(); calls.TryRemove(call.Id, out _);
                lock (acceptGate) incoming.Remove(call.Id);
                DateTimeOffset ended = DateTimeOffset.UtcNow;
                repository.UpdateData(d => {
                    CallRecord? r = d.Calls.Find(x => x.Id == call.Id);
                    // Seconds are counted from the task start, so they include ringing and
                    // answering time.
                    if (r != null) { r.Seconds = (int)(ended - started).TotalSeconds;
                        // Statuses for forwarding, errors, failed acceptance and reached limits are kept.
                        // Every other final status becomes "Beendet".
                        if (!r.Status.StartsWith("Weiter") && !r.Status.Contains("fehler", StringComparison.OrdinalIgnoreCase) && !r.Status.Contains("fehlgeschlagen", StringComparison.OrdinalIgnoreCase)
                            && !r.Status.Contains("limit", StringComparison.OrdinalIgnoreCase)) r.Status = "Beendet"; }
                });
                CallSignal?.Invoke(new CallSignal("SIP", ConnectionId, ConnectionName, call.Id, "Eingehend", "Beendet", call.Caller, called, ended, (int)(ended - started).TotalSeconds));
            }
        });
    }
    /// <summary>
    /// An unknown or finished id does nothing.
    /// </summary>
    public void Hangup(string id) { if (calls.TryGetValue(id, out SipCall? c)) c.Hangup(); }
    public void Dispose()
    {
        // Setting stopping first makes INVITEs that arrive during shutdown get Busy Here and
        // forces Ready to false.
        stopping = true;
        SetReady(false, "Telefonie gestoppt");
        foreach (SipCall c in calls.Values) c.Hangup();
        registration?.Stop(true); registration = null;
        // Clearing transport lets StartAsync run again and makes OnRequest ignore any late
        // requests.
        if (transport != null) { transport.SIPTransportRequestReceived -= OnRequest; transport.Shutdown(); transport = null; }
    }
}
