namespace AnrufPilot.TapiMonitor;

/// <summary>
/// One TAPI line as EnumerateLines reports it. For a device that failed, Provider holds the error text.
/// </summary>
internal sealed class LineRow
{
    public int DeviceId { get; set; }
    public string Name { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Api { get; set; } = "";
}
