// Stand-in for the SIPSorcery library (not served here): registration (REGISTER with digest authentication) and a
// call user agent (answer, outgoing call, hang-up, blind transfer by REFER), only the members AnrufPilot calls.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.SIP.App;

/// <summary>The state of one call leg's dialog (RFC 3261 12).</summary>
public sealed class SIPDialogue
{
    public string CallId { get; internal set; } = "";
    public string LocalTag => Local.Tag ?? "";
    public string? RemoteTag => Remote.Tag;
    public SIPURI RemoteTarget { get; internal set; } = new();
    internal SIPNameAddr Local { get; set; } = new();
    internal SIPNameAddr Remote { get; set; } = new();
    internal IPEndPoint RemoteEndPoint { get; set; } = new(IPAddress.Loopback, 5060);
    internal int CSeq;
}

/// <summary>The server side of an incoming INVITE, from AcceptCall to Answer.</summary>
public sealed class SIPServerUserAgent
{
    internal SIPRequest Invite { get; }
    internal string LocalTag { get; } = SIPResponse.NewTag();
    internal SIPResponse? LastResponse;
    internal bool Cancelled;
    internal SIPServerUserAgent(SIPRequest invite) => Invite = invite;
}

internal static class SipUtil
{
    public static string NewBranch() => "z9hG4bK" + Guid.NewGuid().ToString("N")[..16];

    public static SIPRequest NewRequest(SIPMethodsEnum method, SIPURI uri, SIPNameAddr from, SIPNameAddr to, string callId, int cseq, IPEndPoint local)
    {
        var request = new SIPRequest(method, uri);
        var via = new SIPViaHeader { Host = local.ToString() };
        via.Branch = NewBranch();
        via.Params.Add(new("rport", null));
        request.Header.Vias.Via.Add(via);
        request.Header.From = Clone<SIPFromHeader>(from);
        request.Header.To = Clone<SIPToHeader>(to);
        request.Header.CallId = callId;
        request.Header.CSeq = cseq;
        request.Header.CSeqMethod = method;
        request.Header.Other.Add(new("Max-Forwards", "70"));
        return request;
    }

    public static T Clone<T>(SIPNameAddr source) where T : SIPNameAddr, new() => source.CopyTo<T>();

    public static string Contact(string? user, IPEndPoint local) => "<sip:" + (string.IsNullOrEmpty(user) ? "" : user + "@") + local + ">";

    /// <summary>The Authorization (401) or Proxy-Authorization (407) header answering a digest challenge (RFC 2617, MD5).</summary>
    public static KeyValuePair<string, string>? Authorize(SIPResponse challenge, SIPRequest request, string user, string password)
    {
        bool proxy = challenge.Status == SIPResponseStatusCodesEnum.ProxyAuthenticationRequired;
        var text = challenge.Header.Get(proxy ? "Proxy-Authenticate" : "WWW-Authenticate");
        if (text is null || !text.TrimStart().StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) return null;
        var p = Regex.Matches(text.Trim()[6..], "([\\w-]+)\\s*=\\s*(?:\"([^\"]*)\"|([^,\\s]+))").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        if (p.TryGetValue("algorithm", out var algorithm) && !algorithm.Equals("MD5", StringComparison.OrdinalIgnoreCase)) return null;
        p.TryGetValue("realm", out var realm);
        p.TryGetValue("nonce", out var nonce);
        var uri = request.URI.ToString();
        var ha1 = Md5($"{user}:{realm}:{password}");
        var ha2 = Md5($"{request.MethodName}:{uri}");
        var value = $"Digest username=\"{user}\",realm=\"{realm}\",nonce=\"{nonce}\",uri=\"{uri}\"";
        if (p.TryGetValue("qop", out var qop) && qop.Split(',').Any(q => q.Trim() == "auth"))
        {
            var cnonce = Guid.NewGuid().ToString("N")[..16];
            value += $",response=\"{Md5($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}")}\",cnonce=\"{cnonce}\",nc=00000001,qop=auth";
        }
        else value += $",response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\"";
        value += ",algorithm=MD5";
        if (p.TryGetValue("opaque", out var opaque)) value += $",opaque=\"{opaque}\"";
        return new(proxy ? "Proxy-Authorization" : "Authorization", value);
    }

    public static bool IsChallenge(SIPResponse r) =>
        r.Status is SIPResponseStatusCodesEnum.Unauthorised or SIPResponseStatusCodesEnum.ProxyAuthenticationRequired;

    private static string Md5(string text)
    {
        using var md5 = MD5.Create();
        return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}

/// <summary>
/// Keeps one registration alive: REGISTER (answering 401/407 with digest credentials, at most maxRegisterAttempts
/// sends per round), again before the granted expiry runs out, after a failure again after registerFailureRetryInterval.
/// </summary>
public sealed class SIPRegistrationUserAgent
{
    private readonly SIPTransport transport;
    private readonly string username, password, server;
    private readonly int expiry, attemptTimeout, retryInterval, maxAttempts;
    private readonly bool exitOnUnequivocalFailure, usernameInContact;
    private readonly string callId = Guid.NewGuid().ToString("N");
    private readonly SIPFromHeader aor;
    private readonly CancellationTokenSource stop = new();
    private int cseq;
    private volatile bool registered;
    private Task? loop;

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;

    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server, int expiry,
        int maxRegistrationAttemptTimeout, int registerFailureRetryInterval, int maxRegisterAttempts,
        bool exitOnUnequivocalFailure, bool sendUsernameInContactHeader)
    {
        this.transport = transport; this.username = username; this.password = password;
        this.server = server.Trim();
        if (this.server.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) this.server = this.server[4..];
        this.expiry = expiry; attemptTimeout = maxRegistrationAttemptTimeout; retryInterval = registerFailureRetryInterval;
        maxAttempts = Math.Max(2, maxRegisterAttempts); this.exitOnUnequivocalFailure = exitOnUnequivocalFailure;
        usernameInContact = sendUsernameInContactHeader;
        aor = new SIPFromHeader { URI = SIPURI.ParseSIPURI("sip:" + username + "@" + this.server.Split(';')[0]) };
        aor.FromTag = SIPResponse.NewTag();
    }

    public void Start()
    {
        if (loop is not null) return;
        loop = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                int wait;
                try { wait = await RegisterAsync(expiry, stop.Token); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { wait = retryInterval; Raise(() => RegistrationTemporaryFailure?.Invoke(aor.URI, null, ex.Message)); }
                if (wait < 0) return;
                try { await Task.Delay(TimeSpan.FromSeconds(wait), stop.Token); } catch (OperationCanceledException) { return; }
            }
        });
    }

    /// <summary>Ends the registration; with true a REGISTER with Expires 0 removes the binding first.</summary>
    public void Stop(bool sendZeroExpiryRegister = true)
    {
        stop.Cancel();
        if (!sendZeroExpiryRegister || !registered) return;
        registered = false;
        SIPResponse? response = null;
        try
        {
            var send = Task.Run(() => Send(0, 3000, CancellationToken.None));
            if (send.Wait(TimeSpan.FromSeconds(8))) response = send.Result;
        }
        catch { }
        if (response is not null && (int)response.Status is >= 200 and < 300) Raise(() => RegistrationRemoved?.Invoke(aor.URI, response));
    }

    // One registration round; returns the seconds until the next one, or -1 to stop for good.
    private async Task<int> RegisterAsync(int expires, CancellationToken ct)
    {
        var response = await Send(expires, attemptTimeout * 1000, ct);
        if (response is null)
        {
            registered = false;
            Raise(() => RegistrationTemporaryFailure?.Invoke(aor.URI, null, "Keine Antwort vom Registrar " + server));
            return retryInterval;
        }
        int code = (int)response.Status;
        if (code is >= 200 and < 300)
        {
            registered = true;
            int granted = GrantedExpiry(response) ?? expires;
            Raise(() => RegistrationSuccessful?.Invoke(aor.URI, response));
            return Math.Max(1, granted * 3 / 4); // re-register well before the binding expires
        }
        registered = false;
        if (code is 408 or 480 or 503 or 504 or 500)
        {
            Raise(() => RegistrationTemporaryFailure?.Invoke(aor.URI, response, response.ReasonPhrase));
            return retryInterval;
        }
        Raise(() => RegistrationFailed?.Invoke(aor.URI, response, response.ReasonPhrase));
        return exitOnUnequivocalFailure ? -1 : retryInterval;
    }

    // Sends REGISTER, answering challenges; returns the last final response or null without one.
    private async Task<SIPResponse?> Send(int expires, int timeoutMs, CancellationToken ct)
    {
        var destination = SIPTransport.Resolve(server);
        SIPResponse? challenge = null, response = null;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            var local = transport.LocalEndPointFor(destination);
            var request = SipUtil.NewRequest(SIPMethodsEnum.REGISTER, SIPURI.ParseSIPURI("sip:" + server.Split(';')[0]),
                aor, aor, callId, Interlocked.Increment(ref cseq), local);
            request.Header.To.ToTag = null;
            request.Header.Other.Add(new("Contact", SipUtil.Contact(usernameInContact ? username : null, local) + ";expires=" + expires));
            request.Header.Other.Add(new("Expires", expires.ToString()));
            // Every REGISTER in this stub carries this fixed User-Agent value; the SIPSorcery
            // library sends its own user agent string instead.
            request.Header.Other.Add(new("User-Agent", "SIPSorcery-Stand-in"));
            // The digest covers this request's method and URI.
            if (challenge is not null && SipUtil.Authorize(challenge, request, username, password) is { } auth) request.Header.Other.Add(auth);
            response = await transport.SendRequestAsync(request, destination, timeoutMs, null, ct);
            if (response is null || !SipUtil.IsChallenge(response)) return response;
            // A second challenge without "stale" means the credentials were refused.
            var text = response.Header.Get(response.Status == SIPResponseStatusCodesEnum.Unauthorised ? "WWW-Authenticate" : "Proxy-Authenticate") ?? "";
            if (challenge is not null && !Regex.IsMatch(text, "stale\\s*=\\s*\"?true", RegexOptions.IgnoreCase)) return response;
            if (SipUtil.Authorize(response, request, username, password) is null) return response;
            challenge = response;
        }
        return response;
    }

    private int? GrantedExpiry(SIPResponse response)
    {
        foreach (var contact in response.Header.Other.Where(h => h.Key.Equals("Contact", StringComparison.OrdinalIgnoreCase)).SelectMany(h => h.Value.Split(',')))
        {
            var m = Regex.Match(contact, ";\\s*expires\\s*=\\s*(\\d+)", RegexOptions.IgnoreCase);
            if (m.Success) return int.Parse(m.Groups[1].Value);
        }
        return int.TryParse(response.Header.Get("Expires"), out var e) ? e : null;
    }

    private static void Raise(Action raise) { try { raise(); } catch { } }
}

/// <summary>One call leg: answers an incoming INVITE or places an outgoing one, then handles its dialog.</summary>
public sealed class SIPUserAgent : ISIPDialogHandler
{
    private const int T1 = 500, AckWaitMs = 32000;
    private readonly SIPTransport transport;
    private readonly SIPEndPoint? outboundProxy;
    private readonly object gate = new();
    private SIPServerUserAgent? uas;
    private SIPDialogue? dialogue;
    private RTPSession? media;
    private SIPRequest? pendingInvite;    // outgoing INVITE still without final response
    private SIPRequest? ack;              // ACK of an outgoing call's 2xx (resent on a retransmitted 2xx)
    private string? authUser, authPassword;
    private bool established, hungup;
    private TaskCompletionSource<bool>? ackWait;
    private TaskCompletionSource<int>? transferResult; // final status of the sipfrag NOTIFY after a REFER

    /// <summary>The far end ended the call (BYE, or CANCEL before the answer).</summary>
    public event Action<SIPDialogue>? OnCallHungup;

    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy)
    {
        this.transport = transport;
        this.outboundProxy = outboundProxy;
    }

    /// <summary>Takes over an incoming INVITE: its dialog's requests now come here; 100 Trying is sent.</summary>
    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        var server = new SIPServerUserAgent(inviteRequest);
        var remote = inviteRequest.RemoteSIPEndPoint?.GetIPEndPoint() ?? new IPEndPoint(IPAddress.Loopback, 5060);
        var local = SipUtil.Clone<SIPToHeader>(inviteRequest.Header.To);
        local.Tag = server.LocalTag;
        lock (gate)
        {
            uas = server;
            dialogue = new SIPDialogue
            {
                CallId = inviteRequest.Header.CallId, Local = local, Remote = SipUtil.Clone<SIPFromHeader>(inviteRequest.Header.From),
                RemoteTarget = ContactUri(inviteRequest) ?? inviteRequest.Header.From.FromURI, RemoteEndPoint = remote
            };
        }
        transport.AddDialog(inviteRequest.Header.CallId, this);
        var trying = SIPResponse.GetResponse(inviteRequest, SIPResponseStatusCodesEnum.Trying, null);
        server.LastResponse = trying;
        _ = transport.SendResponseAsync(trying);
        return server;
    }

    /// <summary>
    /// Answers with 200 OK and an SDP answer (or offer, if the INVITE had none) for the session's formats, then
    /// waits for the ACK. False when cancelled, hung up, without a common codec or without ACK.
    /// </summary>
    public async Task<bool> Answer(SIPServerUserAgent uas, RTPSession mediaSession)
    {
        var invite = uas.Invite;
        TaskCompletionSource<bool> wait;
        lock (gate)
        {
            if (uas.Cancelled || hungup || dialogue is null) return false;
            media = mediaSession;
            wait = ackWait = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        string body;
        var offer = SdpAudio.Parse(invite.Body);
        if (offer is not null)
        {
            var answer = Negotiate(offer, mediaSession);
            if (answer is null)
            {
                Respond(uas, SIPResponseStatusCodesEnum.NotAcceptableHere);
                Finish();
                return false;
            }
            body = answer;
        }
        else body = Offer(mediaSession, dialogue!.RemoteEndPoint.Address);
        var ok = SIPResponse.GetResponse(invite, SIPResponseStatusCodesEnum.Ok, null);
        ok.Header.To.ToTag = uas.LocalTag;
        ok.Header.Other.Add(new("Contact", SipUtil.Contact(invite.URI.User, transport.LocalEndPointFor(dialogue!.RemoteEndPoint))));
        ok.Header.Other.Add(new("Allow", "INVITE, ACK, CANCEL, BYE, OPTIONS, REFER, NOTIFY, INFO"));
        ok.Header.Other.Add(new("Content-Type", "application/sdp"));
        ok.Body = body;
        lock (gate)
        {
            if (uas.Cancelled || hungup) return false;
            uas.LastResponse = ok;
            established = true;
        }
        // The 200 OK is repeated (T1 doubling up to 4 s) until the ACK arrives (RFC 3261 13.3.1.4).
        await transport.SendResponseAsync(ok);
        var deadline = Task.Delay(AckWaitMs);
        for (int interval = T1; ;interval = Math.Min(interval * 2, 4000))
        {
            var done = await Task.WhenAny(wait.Task, deadline, Task.Delay(interval));
            if (done == wait.Task) return wait.Task.Result;
            if (done == deadline) { Hangup(); return false; }
            await transport.SendResponseAsync(ok);
        }
    }

    /// <summary>
    /// Places an outgoing call: INVITE with an SDP offer (digest credentials on 401/407), CANCEL after ringTimeout
    /// seconds without answer; true once a 2xx is ACKed.
    /// </summary>
    public async Task<bool> Call(string dst, string username, string password, RTPSession mediaSession, int ringTimeout = 0)
    {
        var uri = SIPURI.ParseSIPURI(dst);
        var destination = outboundProxy?.GetIPEndPoint() ?? SIPTransport.Resolve(uri.Host);
        var local = transport.LocalEndPointFor(destination);
        var from = new SIPFromHeader { URI = SIPURI.ParseSIPURI("sip:" + username + "@" + uri.Host) };
        from.FromTag = SIPResponse.NewTag();
        var d = new SIPDialogue { CallId = Guid.NewGuid().ToString("N"), Local = from, Remote = new SIPToHeader { URI = uri }, RemoteTarget = uri, RemoteEndPoint = destination };
        lock (gate)
        {
            if (hungup) return false;
            dialogue = d; media = mediaSession; authUser = username; authPassword = password;
        }
        transport.AddDialog(d.CallId, this);
        var body = Offer(mediaSession, destination.Address);
        KeyValuePair<string, string>? credentials = null;
        SIPResponse? challenge = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var invite = SipUtil.NewRequest(SIPMethodsEnum.INVITE, uri, from, d.Remote, d.CallId, ++d.CSeq, local);
            invite.Header.Other.Add(new("Contact", SipUtil.Contact(username, local)));
            invite.Header.Other.Add(new("Allow", "INVITE, ACK, CANCEL, BYE, OPTIONS, REFER, NOTIFY, INFO"));
            invite.Header.Other.Add(new("Content-Type", "application/sdp"));
            invite.Body = body;
            if (credentials is not null && SipUtil.Authorize(challenge!, invite, username, password) is { } auth) invite.Header.Other.Add(auth);
            lock (gate) { if (hungup) { Finish(); return false; } pendingInvite = invite; }
            var response = await Ring(invite, destination, ringTimeout);
            lock (gate) pendingInvite = null;
            if (response is null) { Finish(); return false; }
            if (SipUtil.IsChallenge(response) && credentials is null)
            {
                challenge = response;
                credentials = SipUtil.Authorize(response, invite, username, password);
                if (credentials is null) break;
                continue;
            }
            if ((int)response.Status is < 200 or >= 300) break;
            // 2xx: the dialog is set up from the response; the ACK carries the same credentials as the INVITE.
            d.Remote = SipUtil.Clone<SIPToHeader>(response.Header.To);
            d.RemoteTarget = ContactUri(response) ?? uri;
            var ackRequest = SipUtil.NewRequest(SIPMethodsEnum.ACK, d.RemoteTarget, from, d.Remote, d.CallId, invite.Header.CSeq, local);
            var inviteAuth = invite.Header.Other.Where(h => h.Key.EndsWith("Authorization", StringComparison.OrdinalIgnoreCase));
            ackRequest.Header.Other.AddRange(inviteAuth);
            var answer = SdpAudio.Parse(response.Body);
            bool usable = answer is not null && Apply(answer, mediaSession);
            bool hungupMeanwhile;
            lock (gate) { ack = ackRequest; established = true; hungupMeanwhile = hungup; }
            transport.Send(ackRequest, destination);
            if (usable && !hungupMeanwhile) return true;
            lock (gate) hungup = false;
            Hangup();
            return false;
        }
        Finish();
        return false;
    }

    // Sends the INVITE and waits for its final response; after the ring timeout (or a Hangup) a CANCEL ends it.
    private async Task<SIPResponse?> Ring(SIPRequest invite, IPEndPoint destination, int ringTimeout)
    {
        int ringMs = ringTimeout > 0 ? ringTimeout * 1000 : 180000;
        var transaction = transport.SendRequestAsync(invite, destination, ringMs + 10000);
        if (await Task.WhenAny(transaction, Task.Delay(ringMs)) == transaction) return transaction.Result;
        SendCancel(invite, destination);
        // After CANCEL the INVITE ends with 487 (or, in a race, 2xx, which Call then ends with BYE).
        var late = await Task.WhenAny(transaction, Task.Delay(4000)) == transaction ? transaction.Result : null;
        return late is not null && (int)late.Status is >= 200 and < 300 ? late : null;
    }

    private void SendCancel(SIPRequest invite, IPEndPoint destination)
    {
        var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI) { Header = invite.Header.Copy() };
        cancel.Header.CSeqMethod = SIPMethodsEnum.CANCEL;
        cancel.Header.Other.Add(new("Max-Forwards", "70"));
        _ = transport.SendRequestAsync(cancel, destination, 8000);
    }

    /// <summary>
    /// Blind transfer: REFER with Refer-To in the dialog (digest credentials on 401/407). When the far end accepts it
    /// (2xx, usually 202), the NOTIFYs that follow (answered with 200 OK) report the transfer: true for a final 2xx
    /// sipfrag, false for a failure; without a final NOTIFY within the timeout the acceptance counts.
    /// </summary>
    public async Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct, string[]? customHeaders, string username, string password)
    {
        SIPDialogue d;
        lock (gate)
        {
            if (!established || hungup || dialogue is null) return false;
            d = dialogue;
        }
        SIPResponse? challenge = null;
        var started = DateTime.UtcNow;
        var notified = transferResult = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var refer = InDialog(SIPMethodsEnum.REFER, d);
            refer.Header.Other.Add(new("Refer-To", "<" + destination + ">"));
            refer.Header.Other.Add(new("Referred-By", "<" + d.Local.URI + ">"));
            foreach (var h in customHeaders ?? [])
            {
                int colon = h.IndexOf(':');
                if (colon > 0) refer.Header.Other.Add(new(h[..colon].Trim(), h[(colon + 1)..].Trim()));
            }
            if (challenge is not null && SipUtil.Authorize(challenge, refer, username, password) is { } auth) refer.Header.Other.Add(auth);
            int ms = (int)Math.Min(Math.Max(timeout.TotalMilliseconds, 1000), int.MaxValue);
            var response = await transport.SendRequestAsync(refer, d.RemoteEndPoint, ms, null, ct);
            if (response is null) return false;
            if (SipUtil.IsChallenge(response) && challenge is null) { challenge = response; continue; }
            if ((int)response.Status is < 200 or >= 300) return false;
            var left = timeout - (DateTime.UtcNow - started);
            if (left > TimeSpan.Zero && await Task.WhenAny(notified.Task, Task.Delay(left, ct)) == notified.Task) return notified.Task.Result is >= 200 and < 300;
            ct.ThrowIfCancellationRequested();
            return true;
        }
        return false;
    }

    /// <summary>Ends the call: BYE when established, CANCEL while ringing out, 480 to an unanswered INVITE.</summary>
    public void Hangup()
    {
        SIPDialogue? d;
        SIPRequest? ringing;
        SIPServerUserAgent? server;
        bool wasEstablished;
        lock (gate)
        {
            if (hungup) return;
            hungup = true;
            d = dialogue; ringing = pendingInvite; server = uas; wasEstablished = established;
        }
        ackWait?.TrySetResult(false);
        if (d is null) return;
        if (wasEstablished) SendBye(d);
        else if (ringing is not null) SendCancel(ringing, d.RemoteEndPoint);
        else if (server is not null) Respond(server, SIPResponseStatusCodesEnum.TemporarilyUnavailable);
    }

    /// <summary>Releases the leg: its dialog's requests no longer come here.</summary>
    public void Close()
    {
        lock (gate) hungup = true;
        ackWait?.TrySetResult(false);
        if (dialogue is not null) transport.RemoveDialog(dialogue.CallId, this);
    }

    private void SendBye(SIPDialogue d)
    {
        var bye = InDialog(SIPMethodsEnum.BYE, d);
        var (user, password) = (authUser, authPassword);
        _ = Task.Run(async () =>
        {
            var response = await transport.SendRequestAsync(bye, d.RemoteEndPoint, 8000);
            if (response is not null && SipUtil.IsChallenge(response) && user is not null &&
                SipUtil.Authorize(response, bye, user, password ?? "") is { } auth)
            {
                var again = InDialog(SIPMethodsEnum.BYE, d);
                again.Header.Other.Add(auth);
                await transport.SendRequestAsync(again, d.RemoteEndPoint, 8000);
            }
        });
    }

    private SIPRequest InDialog(SIPMethodsEnum method, SIPDialogue d)
    {
        var request = SipUtil.NewRequest(method, d.RemoteTarget, d.Local, d.Remote, d.CallId, Interlocked.Increment(ref d.CSeq), transport.LocalEndPointFor(d.RemoteEndPoint));
        request.Header.Other.Add(new("Contact", SipUtil.Contact(d.Local.URI.User, transport.LocalEndPointFor(d.RemoteEndPoint))));
        return request;
    }

    bool ISIPDialogHandler.OnRequest(SIPRequest request)
    {
        SIPServerUserAgent? server;
        SIPDialogue? d;
        lock (gate) { server = uas; d = dialogue; }
        if (d is null) return false;
        // A request from our own side of a call to ourselves has our tag as its From tag; it is not for this leg.
        if (request.Header.From.FromTag is { } fromTag && fromTag == d.Local.Tag) return false;
        switch (request.Method)
        {
            case SIPMethodsEnum.INVITE when request.Header.To.ToTag is null:
                // A repeated initial INVITE gets the last response again.
                if (server?.LastResponse is { } last) _ = transport.SendResponseAsync(last);
                return true;
            case SIPMethodsEnum.INVITE:
                ReInvite(request, d);
                return true;
            case SIPMethodsEnum.ACK:
                var late = media is not null && server is not null && SdpAudio.Parse(server.Invite.Body) is null ? SdpAudio.Parse(request.Body) : null;
                if (late is not null) Apply(late, media!);
                ackWait?.TrySetResult(true);
                return true;
            case SIPMethodsEnum.CANCEL:
                _ = transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                bool cancelled = false;
                lock (gate)
                    if (server is not null && !established && !hungup) { server.Cancelled = true; hungup = true; cancelled = true; }
                if (cancelled)
                {
                    Respond(server!, SIPResponseStatusCodesEnum.RequestTerminated);
                    ackWait?.TrySetResult(false);
                    RaiseHungup(d);
                }
                return true;
            case SIPMethodsEnum.BYE:
                _ = transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                bool first;
                lock (gate) { first = !hungup; hungup = true; }
                ackWait?.TrySetResult(false);
                if (first) RaiseHungup(d);
                return true;
            case SIPMethodsEnum.NOTIFY or SIPMethodsEnum.OPTIONS or SIPMethodsEnum.INFO or SIPMethodsEnum.UPDATE:
                _ = transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                // The REFER's progress: a sipfrag body "SIP/2.0 <code> ..."; provisional codes are only progress.
                var frag = request.Method == SIPMethodsEnum.NOTIFY ? Regex.Match(request.Body ?? "", "^\\s*SIP/2\\.0\\s+(\\d{3})") : Match.Empty;
                if (frag.Success && int.Parse(frag.Groups[1].Value) >= 200) transferResult?.TrySetResult(int.Parse(frag.Groups[1].Value));
                return true;
            default:
                if (request.Header.To.ToTag is null) return false;
                _ = transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.NotImplemented, null));
                return true;
        }
    }

    void ISIPDialogHandler.OnLateInviteOk(SIPResponse response)
    {
        SIPRequest? a;
        lock (gate) a = ack;
        if (a is not null && dialogue is not null) transport.Send(a, dialogue.RemoteEndPoint);
    }

    // A re-INVITE (e.g. session refresh or a new media address) is answered from the same session.
    private void ReInvite(SIPRequest request, SIPDialogue d)
    {
        var session = media;
        var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
        ok.Header.Other.Add(new("Contact", SipUtil.Contact(d.Local.URI.User, transport.LocalEndPointFor(d.RemoteEndPoint))));
        var offer = SdpAudio.Parse(request.Body);
        var body = session is null ? null : offer is null ? Offer(session, d.RemoteEndPoint.Address) : Negotiate(offer, session);
        if (body is not null) { ok.Header.Other.Add(new("Content-Type", "application/sdp")); ok.Body = body; }
        _ = transport.SendResponseAsync(ok);
    }

    private void Respond(SIPServerUserAgent server, SIPResponseStatusCodesEnum status)
    {
        var response = SIPResponse.GetResponse(server.Invite, status, null);
        response.Header.To.ToTag = server.LocalTag;
        server.LastResponse = response;
        _ = transport.SendResponseAsync(response);
    }

    private void RaiseHungup(SIPDialogue d) => Task.Run(() => { try { OnCallHungup?.Invoke(d); } catch { } });

    private void Finish()
    {
        lock (gate) hungup = true;
        if (dialogue is not null) transport.RemoveDialog(dialogue.CallId, this);
    }

    private static SIPURI? ContactUri(SIPMessage message)
    {
        var contact = message.Header.Get("Contact");
        try { return contact is null ? null : SIPNameAddr.Parse<SIPFromHeader>(contact.Split(',')[0]).URI; }
        catch { return null; }
    }

    // Our offer: every format of the session's track, at the session's address.
    private static string Offer(RTPSession session, IPAddress remote)
    {
        List<AudioFormat> formats;
        lock (session.Formats) formats = [.. session.Formats];
        return SdpAudio.Write(MediaAddress(session, remote), session.LocalEndPoint.Port, formats);
    }

    // Our answer to an offer: the first offered voice format we have, plus telephone-event if both have it.
    private static string? Negotiate(SdpAudio offer, RTPSession session)
    {
        List<AudioFormat> ours;
        lock (session.Formats) ours = [.. session.Formats];
        var voice = offer.Formats.FirstOrDefault(o => !o.IsEvent && ours.Any(f => !f.IsEvent && Same(f, o)));
        if (voice is null) return null;
        var events = ours.Any(f => f.IsEvent) ? offer.Formats.FirstOrDefault(o => o.IsEvent && o.ClockRate == 8000) : null;
        session.SetRemote(new IPEndPoint(offer.Address, offer.Port), voice, events?.ID ?? -1);
        return SdpAudio.Write(MediaAddress(session, offer.Address), session.LocalEndPoint.Port,
            events is null ? [voice] : [voice, new AudioFormat(events.ID, events.FormatName, 8000, 1, events.Parameters ?? "0-16")]);
    }

    // Takes the far end's answer to our offer: its first voice format that we offered.
    private static bool Apply(SdpAudio answer, RTPSession session)
    {
        List<AudioFormat> ours;
        lock (session.Formats) ours = [.. session.Formats];
        var voice = answer.Formats.FirstOrDefault(o => !o.IsEvent && ours.Any(f => !f.IsEvent && Same(f, o)));
        if (voice is null) return false;
        var events = answer.Formats.FirstOrDefault(o => o.IsEvent);
        session.SetRemote(new IPEndPoint(answer.Address, answer.Port), voice, events?.ID ?? -1);
        return true;
    }

    private static bool Same(AudioFormat a, AudioFormat b) =>
        a.FormatName.Equals(b.FormatName, StringComparison.OrdinalIgnoreCase) && a.ClockRate == b.ClockRate || (a.ID < 96 && a.ID == b.ID);

    private static IPAddress MediaAddress(RTPSession session, IPAddress remote) =>
        session.LocalEndPoint.Address.Equals(IPAddress.Any) || session.LocalEndPoint.Address.Equals(IPAddress.IPv6Any)
            ? SIPTransport.LocalAddressFor(remote) : session.LocalEndPoint.Address;
}
