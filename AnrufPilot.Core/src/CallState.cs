/*
 * Defines the data shapes for calls and connections. CallSignal is one immutable call event as a
 * call source reports it. LiveCallView is a mutable per-call record whose duration text is derived
 * from a seconds counter. TelephonyConnectionSnapshot carries the readiness and status text of a
 * connection's SIP and monitor parts, plus its active call count.
 */
namespace AnrufPilot.Core;

/// <summary>
/// In FritzCallMonitor, DurationSeconds is only filled for a DISCONNECT line whose fourth field
/// parses as an integer.
/// </summary>
public sealed record CallSignal(
    string Source,
    string ConnectionId,
    string ConnectionName,
    string Id,
    string Direction,
    string State,
    string RemoteNumber,
    string LocalNumber,
    DateTimeOffset Time,
    int? DurationSeconds = null);

public sealed class LiveCallView
{
    public string Key { get; set; } = "";
    public string ConnectionId { get; set; } = "";
    public string Connection { get; set; } = "";
    public string Direction { get; set; } = "";
    public string RemoteNumber { get; set; } = "";
    public string CallerName { get; set; } = "";
    public string LocalNumber { get; set; } = "";
    public string State { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTimeOffset Started { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? Connected { get; set; }
    public DateTimeOffset? Ended { get; set; }
    public int Seconds { get; set; }
    public string Duration
    {
        get
        {
            // Negative Seconds clamp to zero. Values of an hour or more switch to an hours format,
            // so 75 gives "01:15" and 3725 gives "01:02:05".
            var t = TimeSpan.FromSeconds(Math.Max(0, Seconds));
            return t.ToString(Seconds >= 3600 ? @"hh\:mm\:ss" : @"mm\:ss");
        }
    }
}

public sealed class TelephonyConnectionSnapshot
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Server { get; set; } = "";
    public bool SipConfigured { get; set; }
    public bool SipReady { get; set; }
    public string SipStatus { get; set; } = "Nicht eingerichtet";
    public bool MonitorConfigured { get; set; }
    public bool MonitorReady { get; set; }
    public string MonitorStatus { get; set; } = "Aus";
    public int ActiveCalls { get; set; }
}
