/*
 * Collects diagnostics for one call: the call's handlers report events and audio packets as the
 * call goes on, and Snapshot copies the current values into an immutable CallMeasurement for
 * display; Clip shortens texts for such rows.
 */
namespace AnrufPilot.Core;

public sealed record CallMeasurement(string Id, string Caller, DateTimeOffset Started, bool Accepted, bool Ended,
    string Codec, long IncomingPackets, long IncomingSignalPackets, long OutgoingPackets,
    long OutgoingSignalPackets, long Digits, string Transfer, string Status);
public sealed class CallDiagnostics
{
    private readonly string id, caller;
    private readonly DateTimeOffset started;
    private long incoming, incomingSignal, outgoing, outgoingSignal, digits;
    /// <summary>
    /// Volatile so that a Snapshot taken on another thread sees the flags set by Accepted and
    /// Ended.
    /// </summary>
    private volatile bool accepted, ended;
    private string codec, transfer, status;
    public CallDiagnostics(string id, string caller)
    { this.id = id; this.caller = caller; started = DateTimeOffset.UtcNow; codec = "Noch nicht ausgehandelt"; transfer = "Nicht ausgeführt"; status = "Anruf signalisiert"; }
    public void Accepted(string format) { codec = format; accepted = true; }
    public void Ended() => ended = true;
    public void Status(string value) => status = value;
    public void Transfer(string value) => transfer = value;
    public void Digit() => Interlocked.Increment(ref digits);
    public void Incoming(byte[] pcmu) { Interlocked.Increment(ref incoming); if (HasSignal(pcmu)) Interlocked.Increment(ref incomingSignal); }
    public void Outgoing(byte[] pcmu) { Interlocked.Increment(ref outgoing); if (HasSignal(pcmu)) Interlocked.Increment(ref outgoingSignal); }
    /// <summary>
    /// A packet counts as signal when any one of its samples, as returned by G711.FromMu, has a
    /// magnitude above 300; an empty packet never does.
    /// </summary>
    private static bool HasSignal(byte[] pcmu) => pcmu.Any(b => Math.Abs(G711.FromMu(b)) > 300);
    /// <summary>
    /// Each counter is read atomically, but one after another, so the values in one snapshot may
    /// come from slightly different moments.
    /// </summary>
    public CallMeasurement Snapshot() => new(id, caller, started, accepted, ended, codec,
        Interlocked.Read(ref incoming), Interlocked.Read(ref incomingSignal),
        Interlocked.Read(ref outgoing), Interlocked.Read(ref outgoingSignal),
        Interlocked.Read(ref digits), transfer, status);
    /// <summary>
    /// Shortens text for status rows and reports: single line, at most max characters with "…".
    /// </summary>
    public static string Clip(string text, int max = 160)
    {
        text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // The result is never longer than max: with max 160, a 200-character text becomes its
        // first 159 characters plus the ellipsis.
        return text.Length <= max ? text : text[..(max - 1)] + "…";
    }
}
