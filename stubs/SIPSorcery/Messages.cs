// Stand-in for the SIPSorcery library (not served here): SIP messages (RFC 3261) parsed from and written to text,
// only the members AnrufPilot calls plus what the stand-in's transport and user agents need.
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL, OPTIONS, REFER, NOTIFY, INFO, UPDATE, PRACK, SUBSCRIBE, MESSAGE }

/// <summary>
/// Only some status codes are listed here, while the library's enum has many more. ParseSIPResponse
/// casts any code from 100 to 699, so an unlisted code still parses but shows as a bare number.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100, Ringing = 180, SessionProgress = 183, Ok = 200, Accepted = 202,
    Unauthorised = 401, Forbidden = 403, NotFound = 404, ProxyAuthenticationRequired = 407, RequestTimeout = 408,
    TemporarilyUnavailable = 480, CallLegTransactionDoesNotExist = 481, BusyHere = 486, RequestTerminated = 487,
    NotAcceptableHere = 488, InternalServerError = 500, NotImplemented = 501, Decline = 603
}

public sealed class SIPURI
{
    public string Scheme { get; set; } = "sip";
    public string? User { get; set; }
    /// <summary>host or host:port as written.</summary>
    public string Host { get; set; } = "";
    /// <summary>URI parameters as written, including the leading ';'.</summary>
    public string Parameters { get; set; } = "";

    /// <summary>
    /// Anything after '?' is thrown away here, whereas the library's SIPURI keeps those URI
    /// headers.
    /// </summary>
    public static SIPURI ParseSIPURI(string uri)
    {
        var s = uri.Trim().TrimStart('<').TrimEnd('>');
        int colon = s.IndexOf(':');
        var scheme = colon > 0 ? s[..colon].ToLowerInvariant() : "";
        if (scheme is not ("sip" or "sips" or "tel")) throw new FormatException("Keine SIP-URI: " + uri);
        s = s[(colon + 1)..];
        int q = s.IndexOf('?');
        if (q >= 0) s = s[..q];
        var result = new SIPURI { Scheme = scheme };
        int at = s.LastIndexOf('@');
        if (at >= 0) { result.User = s[..at]; s = s[(at + 1)..]; }
        int semi = s.IndexOf(';');
        if (semi >= 0) { result.Parameters = s[semi..]; s = s[..semi]; }
        if (s.Length == 0) throw new FormatException("SIP-URI ohne Host: " + uri);
        result.Host = s;
        return result;
    }

    /// <summary>Host and port (5060 when none is written).</summary>
    internal (string Host, int Port) HostPort() => SIPTransport.SplitHostPort(Host);

    public override string ToString() => Scheme + ":" + (User is null ? "" : User + "@") + Host + Parameters;
}

internal static class HeaderParams
{
    // Splits ";a=1;b;c=2" into ordered pairs (value null for a bare name).
    public static List<KeyValuePair<string, string?>> Parse(string text)
    {
        var list = new List<KeyValuePair<string, string?>>();
        foreach (var part in text.Split(';'))
        {
            var p = part.Trim();
            if (p.Length == 0) continue;
            int eq = p.IndexOf('=');
            list.Add(eq < 0 ? new(p, null) : new(p[..eq].Trim(), p[(eq + 1)..].Trim()));
        }
        return list;
    }

    public static string Write(List<KeyValuePair<string, string?>> list) =>
        string.Concat(list.Select(p => ";" + p.Key + (p.Value is null ? "" : "=" + p.Value)));

    public static string? Get(List<KeyValuePair<string, string?>> list, string name) =>
        list.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    public static void Set(List<KeyValuePair<string, string?>> list, string name, string? value)
    {
        int i = list.FindIndex(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) list[i] = new(name, value); else list.Add(new(name, value));
    }
}

/// <summary>A name-addr as in From, To and Contact: "Name" &lt;uri&gt;;tag=x.</summary>
public class SIPNameAddr
{
    public string? Name { get; set; }
    public SIPURI URI { get; set; } = new();
    public List<KeyValuePair<string, string?>> Params { get; } = [];
    public string? Tag
    {
        get => HeaderParams.Get(Params, "tag");
        set { Params.RemoveAll(p => p.Key.Equals("tag", StringComparison.OrdinalIgnoreCase)); if (value is not null) Params.Add(new("tag", value)); }
    }

    internal static T Parse<T>(string value) where T : SIPNameAddr, new()
    {
        var v = value.Trim();
        var result = new T();
        string rest;
        int lt = v.IndexOf('<');
        if (lt >= 0)
        {
            int gt = v.IndexOf('>', lt);
            if (gt < 0) throw new FormatException("Adresse ohne '>': " + value);
            var name = v[..lt].Trim().Trim('"');
            result.Name = name.Length == 0 ? null : name;
            result.URI = SIPURI.ParseSIPURI(v[(lt + 1)..gt]);
            rest = v[(gt + 1)..];
        }
        else
        {
            // Without angle brackets every ';' parameter belongs to the header, not to the URI.
            int semi = v.IndexOf(';');
            result.URI = SIPURI.ParseSIPURI(semi < 0 ? v : v[..semi]);
            rest = semi < 0 ? "" : v[semi..];
        }
        result.Params.AddRange(HeaderParams.Parse(rest));
        return result;
    }

    internal T CopyTo<T>() where T : SIPNameAddr, new()
    {
        var copy = new T { Name = Name, URI = SIPURI.ParseSIPURI(URI.ToString()) };
        copy.Params.AddRange(Params);
        return copy;
    }

    public override string ToString() =>
        (Name is null ? "" : "\"" + Name + "\" ") + "<" + URI + ">" + HeaderParams.Write(Params);
}

public sealed class SIPFromHeader : SIPNameAddr
{
    public SIPURI FromURI { get => URI; set => URI = value; }
    public string? FromTag { get => Tag; set => Tag = value; }
}

public sealed class SIPToHeader : SIPNameAddr
{
    public SIPURI ToURI { get => URI; set => URI = value; }
    public string? ToTag { get => Tag; set => Tag = value; }
}

public sealed class SIPViaHeader
{
    public string Transport { get; set; } = "UDP";
    /// <summary>sent-by: host or host:port.</summary>
    public string Host { get; set; } = "";
    public List<KeyValuePair<string, string?>> Params { get; } = [];
    public string? Branch { get => HeaderParams.Get(Params, "branch"); set => HeaderParams.Set(Params, "branch", value); }

    internal static SIPViaHeader Parse(string value)
    {
        // "SIP/2.0/UDP host:port;branch=z9hG4bK...;rport"
        var v = value.Trim();
        int space = v.IndexOfAny([' ', '\t']);
        if (space < 0) throw new FormatException("Via ungültig: " + value);
        var protocol = v[..space].Split('/');
        var rest = v[space..].Trim();
        int semi = rest.IndexOf(';');
        var via = new SIPViaHeader
        {
            Transport = protocol.Length == 3 ? protocol[2].Trim().ToUpperInvariant() : "UDP",
            Host = (semi < 0 ? rest : rest[..semi]).Trim()
        };
        if (semi >= 0) via.Params.AddRange(HeaderParams.Parse(rest[semi..]));
        return via;
    }

    public override string ToString() => "SIP/2.0/" + Transport + " " + Host + HeaderParams.Write(Params);
}

public sealed class SIPViaSet
{
    public List<SIPViaHeader> Via { get; } = [];
    public SIPViaHeader? TopViaHeader => Via.Count > 0 ? Via[0] : null;
}

/// <summary>
/// The library's SIPHeader parses Contact, Content-Type, Content-Length, Expires and many more into
/// their own properties. This one names only Via, From, To, Call-ID and CSeq and keeps every other
/// header as raw text in Other. Content-Length is dropped on read and recomputed from the body on
/// write.
/// </summary>
public sealed class SIPHeader
{
    private static readonly Dictionary<string, string> Compact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "Via", ["f"] = "From", ["t"] = "To", ["i"] = "Call-ID", ["m"] = "Contact", ["l"] = "Content-Length",
        ["c"] = "Content-Type", ["k"] = "Supported", ["e"] = "Content-Encoding", ["s"] = "Subject", ["o"] = "Event",
        ["r"] = "Refer-To", ["b"] = "Referred-By", ["u"] = "Allow-Events"
    };

    public SIPViaSet Vias { get; set; } = new();
    public SIPFromHeader From { get; set; } = new();
    public SIPToHeader To { get; set; } = new();
    public string CallId { get; set; } = "";
    public int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; set; }
    /// <summary>Every other header in the order read or added (Contact, Content-Type, Expires, Authorization, ...).</summary>
    public List<KeyValuePair<string, string>> Other { get; } = [];

    public string? Get(string name) => Other.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    public void Set(string name, string value)
    {
        int i = Other.FindIndex(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Other[i] = new(name, value); else Other.Add(new(name, value));
    }

    internal static SIPHeader Parse(IEnumerable<string> lines)
    {
        var header = new SIPHeader();
        bool cseq = false, callId = false, from = false, to = false;
        foreach (var line in lines)
        {
            int colon = line.IndexOf(':');
            if (colon <= 0) throw new FormatException("Kopfzeile ungültig: " + line);
            var name = line[..colon].Trim();
            if (Compact.TryGetValue(name, out var full)) name = full;
            var value = line[(colon + 1)..].Trim();
            switch (name.ToLowerInvariant())
            {
                case "via": header.Vias.Via.AddRange(value.Split(',').Where(x => x.Trim().Length > 0).Select(SIPViaHeader.Parse)); break;
                case "from": header.From = SIPNameAddr.Parse<SIPFromHeader>(value); from = true; break;
                case "to": header.To = SIPNameAddr.Parse<SIPToHeader>(value); to = true; break;
                case "call-id": header.CallId = value; callId = true; break;
                case "cseq":
                    var parts = value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2 || !int.TryParse(parts[0], out var n)) throw new FormatException("CSeq ungültig: " + value);
                    header.CSeq = n; header.CSeqMethod = SIPRequest.MethodOf(parts[1]); cseq = true; break;
                case "content-length": break; // written from the body
                default: header.Other.Add(new(name, value)); break;
            }
        }
        if (!(cseq && callId && from && to) || header.Vias.Via.Count == 0)
            throw new FormatException("Pflichtkopf fehlt (Via, From, To, Call-ID oder CSeq).");
        return header;
    }

    internal SIPHeader Copy()
    {
        var copy = new SIPHeader { From = From.CopyTo<SIPFromHeader>(), To = To.CopyTo<SIPToHeader>(), CallId = CallId, CSeq = CSeq, CSeqMethod = CSeqMethod };
        copy.Vias.Via.AddRange(Vias.Via.Select(v => SIPViaHeader.Parse(v.ToString())));
        return copy;
    }

    internal string Write(string? body)
    {
        var sb = new StringBuilder();
        foreach (var via in Vias.Via) sb.Append("Via: ").Append(via).Append("\r\n");
        sb.Append("From: ").Append(From).Append("\r\n");
        sb.Append("To: ").Append(To).Append("\r\n");
        sb.Append("Call-ID: ").Append(CallId).Append("\r\n");
        sb.Append("CSeq: ").Append(CSeq).Append(' ').Append(CSeqMethod).Append("\r\n");
        foreach (var h in Other) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
        sb.Append("Content-Length: ").Append(body is null ? 0 : Encoding.UTF8.GetByteCount(body)).Append("\r\n\r\n");
        return sb.Append(body).ToString();
    }
}

public abstract class SIPMessage
{
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }
    /// <summary>Where the message came from or is to be sent (set by the transport and by GetResponse).</summary>
    public SIPEndPoint? RemoteSIPEndPoint { get; set; }
    public SIPEndPoint? LocalSIPEndPoint { get; set; }

    // Splits start line, unfolded header lines and body (cut to Content-Length).
    internal static (string First, SIPHeader Header, string? Body) Split(string text)
    {
        int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal), gap = 4;
        if (end < 0) { end = text.IndexOf("\n\n", StringComparison.Ordinal); gap = 2; }
        var head = end < 0 ? text : text[..end];
        var body = end < 0 ? "" : text[(end + gap)..];
        var lines = new List<string>();
        string? declared = null;
        foreach (var line in head.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && lines.Count > 1) lines[^1] += " " + line.Trim();
            else if (line.Trim().Length > 0) lines.Add(line.TrimEnd());
        }
        if (lines.Count == 0) throw new FormatException("Leere SIP-Nachricht.");
        foreach (var line in lines.Skip(1))
        {
            var name = line.Split(':')[0].Trim();
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name.Equals("l", StringComparison.OrdinalIgnoreCase))
                declared = line[(line.IndexOf(':') + 1)..].Trim();
        }
        var header = SIPHeader.Parse(lines.Skip(1));
        if (int.TryParse(declared, out var n))
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            body = Encoding.UTF8.GetString(bytes, 0, Math.Min(Math.Max(n, 0), bytes.Length));
        }
        return (lines[0].Trim(), header, body.Length == 0 ? null : body);
    }
}

public sealed class SIPRequest : SIPMessage
{
    public SIPMethodsEnum Method { get; set; }
    public string MethodName { get; set; } = "";
    public SIPURI URI { get; set; } = new();

    public SIPRequest() { }
    internal SIPRequest(SIPMethodsEnum method, SIPURI uri) { Method = method; MethodName = method.ToString(); URI = uri; }

    internal static SIPMethodsEnum MethodOf(string name) =>
        Enum.TryParse<SIPMethodsEnum>(name.Trim(), false, out var m) && m != SIPMethodsEnum.UNKNOWN && name.Trim() == m.ToString() ? m : SIPMethodsEnum.UNKNOWN;

    public static SIPRequest ParseSIPRequest(string message)
    {
        var (first, header, body) = Split(message);
        var parts = first.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || parts[2] != "SIP/2.0") throw new FormatException("Anfragezeile ungültig: " + first);
        return new SIPRequest { Method = MethodOf(parts[0]), MethodName = parts[0], URI = SIPURI.ParseSIPURI(parts[1]), Header = header, Body = body };
    }

    public override string ToString() => MethodName + " " + URI + " SIP/2.0\r\n" + Header.Write(Body);
}

public sealed class SIPResponse : SIPMessage
{
    private static readonly Dictionary<int, string> Reasons = new()
    {
        [100] = "Trying", [180] = "Ringing", [183] = "Session Progress", [200] = "OK", [202] = "Accepted",
        [401] = "Unauthorized", [403] = "Forbidden", [404] = "Not Found", [407] = "Proxy Authentication Required",
        [408] = "Request Timeout", [480] = "Temporarily Unavailable", [481] = "Call/Transaction Does Not Exist",
        [486] = "Busy Here", [487] = "Request Terminated", [488] = "Not Acceptable Here", [500] = "Server Internal Error",
        [501] = "Not Implemented", [603] = "Decline"
    };

    public SIPResponseStatusCodesEnum Status { get; set; }
    public int StatusCode => (int)Status;
    public string ReasonPhrase { get; set; } = "";

    public static SIPResponse ParseSIPResponse(string message)
    {
        var (first, header, body) = Split(message);
        var parts = first.Split([' '], 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[0] != "SIP/2.0" || !int.TryParse(parts[1], out var code) || code is < 100 or > 699)
            throw new FormatException("Statuszeile ungültig: " + first);
        return new SIPResponse { Status = (SIPResponseStatusCodesEnum)code, ReasonPhrase = parts.Length > 2 ? parts[2] : "", Header = header, Body = body };
    }

    /// <summary>A response to the request: Via, From, To, Call-ID and CSeq copied; final responses get a To tag.</summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var response = new SIPResponse
        {
            Status = status, ReasonPhrase = reasonPhrase ?? (Reasons.TryGetValue((int)status, out var r) ? r : ""),
            Header = request.Header.Copy(), RemoteSIPEndPoint = request.RemoteSIPEndPoint, LocalSIPEndPoint = request.LocalSIPEndPoint
        };
        if ((int)status > 100 && response.Header.To.ToTag is null) response.Header.To.ToTag = NewTag();
        return response;
    }

    internal static string NewTag() => Guid.NewGuid().ToString("N")[..10];

    public override string ToString() => "SIP/2.0 " + (int)Status + " " + ReasonPhrase + "\r\n" + Header.Write(Body);
}
