/*
 * Holds one discovered phone system as mutable strings that default to empty, plus three booleans,
 * default false, for whether call monitor, TR-064 and SIP answered.
 */
namespace AnrufPilot.Core;

using System.Net.NetworkInformation;
using System.Net.Sockets;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

public sealed class DiscoveredPhoneSystem {
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Detail { get; set; } = "";
    public bool CallMonitorOpen { get; set; }
    public bool Tr064Reachable { get; set; }
    public bool SipReachable { get; set; }
}
