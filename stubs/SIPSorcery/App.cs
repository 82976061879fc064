// Stand-in for the SIPSorcery library (not served here): registration and call user agents, only the members AnrufPilot calls.
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App;

public sealed class SIPDialogue { }

public sealed class SIPServerUserAgent { }

public sealed class SIPRegistrationUserAgent
{
    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;
    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server, int expiry,
        int maxRegistrationAttemptTimeout, int registerFailureRetryInterval, int maxRegisterAttempts,
        bool exitOnUnequivocalFailure, bool sendUsernameInContactHeader) => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Stop(bool sendZeroExpiryRegister = true) => throw new NotImplementedException();
}

public sealed class SIPUserAgent
{
    public event Action<SIPDialogue>? OnCallHungup;
    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy) => throw new NotImplementedException();
    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest) => throw new NotImplementedException();
    public Task<bool> Answer(SIPServerUserAgent uas, RTPSession mediaSession) => throw new NotImplementedException();
    public Task<bool> Call(string dst, string username, string password, RTPSession mediaSession, int ringTimeout = 0) => throw new NotImplementedException();
    public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct, string[]? customHeaders, string username, string password) => throw new NotImplementedException();
    public void Hangup() => throw new NotImplementedException();
    public void Close() => throw new NotImplementedException();
}
