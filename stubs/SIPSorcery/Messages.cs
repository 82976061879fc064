// Stand-in for the SIPSorcery library (not served here): SIP messages, only the members AnrufPilot calls.
namespace SIPSorcery.SIP;

public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL, OPTIONS, REFER, NOTIFY, INFO, UPDATE, PRACK, SUBSCRIBE, MESSAGE }

public enum SIPResponseStatusCodesEnum
{
    Trying = 100, Ringing = 180, SessionProgress = 183, Ok = 200, Accepted = 202,
    Unauthorised = 401, Forbidden = 403, NotFound = 404, ProxyAuthenticationRequired = 407, RequestTimeout = 408,
    TemporarilyUnavailable = 480, CallLegTransactionDoesNotExist = 481, BusyHere = 486, RequestTerminated = 487,
    NotAcceptableHere = 488, InternalServerError = 500, Decline = 603
}

public sealed class SIPURI
{
    public string? User { get; set; }
    public static SIPURI ParseSIPURI(string uri) => throw new NotImplementedException();
}

public sealed class SIPViaHeader { public string? Branch { get; set; } }
public sealed class SIPViaSet { public SIPViaHeader? TopViaHeader => throw new NotImplementedException(); }
public sealed class SIPFromHeader { public SIPURI FromURI { get; set; } = null!; public string? FromTag { get; set; } }
public sealed class SIPToHeader { public SIPURI ToURI { get; set; } = null!; public string? ToTag { get; set; } }

public sealed class SIPHeader
{
    public SIPViaSet Vias { get; set; } = new();
    public SIPFromHeader From { get; set; } = new();
    public SIPToHeader To { get; set; } = new();
    public string CallId { get; set; } = "";
    public int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; set; }
}

public sealed class SIPRequest
{
    public SIPMethodsEnum Method { get; }
    public SIPHeader Header { get; } = new();
    public static SIPRequest ParseSIPRequest(string message) => throw new NotImplementedException();
}

public sealed class SIPResponse
{
    public SIPResponseStatusCodesEnum Status { get; }
    public SIPHeader Header { get; } = new();
    public static SIPResponse ParseSIPResponse(string message) => throw new NotImplementedException();
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase) => throw new NotImplementedException();
}
