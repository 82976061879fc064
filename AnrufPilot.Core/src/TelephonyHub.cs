/*
 * Runs one runtime per configured telephone connection (the primary plus each enabled additional
 * one), each with an optional SIP host and an optional Fritz call monitor, and merges their call
 * signals into one shared table of live calls. StartAsync builds the runtimes from repo.Settings
 * and wires their events. Every signal then passes through Observe, which correlates signals from
 * different sources into a single row. The runtime list, the live table and the alias map are
 * shared state guarded by one lock, and the public properties return snapshots taken under it.
 * Dispose tears everything down, and StartAsync calls it first, so starting again replaces the
 * earlier connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml.Linq;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace AnrufPilot.Core;

public enum OrderState { Entwurf, Bereit, Senden, Angenommen, Unklar, Abgelehnt }
public enum CheckState { Offen, OK, Hinweis, Fehler }
public enum NodeAction { Ansage, Warten, Menü, Weiterleiten, KI, Auflegen }

public interface IAnnouncements { Task<byte[]> GetPcmuAsync(Announcement a, Settings s, CancellationToken ct); }
public interface ICall
{
    string Id { get; } string Caller { get; }
    Task PlayAsync(Announcement announcement, CancellationToken ct); void ClearDigits(); Task<char?> WaitDigitAsync(TimeSpan timeout, CancellationToken ct);
    Task<bool> TransferAsync(string phone, CancellationToken ct); Task RunAiAsync(CancellationToken ct); void Hangup();
}
public interface ICallAudio
{
    event Action<byte[]> InputPcmu; event Action<char> Digit;
    void QueuePcmu(byte[] data, string itemId = ""); void FlushAudio(); Task DrainAsync(CancellationToken ct); (string ItemId, int PlayedMs) InterruptPlayback();
}
public interface IDispatch { bool Enabled { get; } bool Automatic { get; } Task<Order> SubmitAsync(Order order, CancellationToken ct); }

public sealed class TelephonyHub : IDisposable
{
    public event Action<string>? Status; public event Action? Changed;
    public event Action<CallSignal>? CallObserved;
    /// <summary>
    /// gate guards runtimes, live, aliases and the Runtime fields that event handlers write, so
    /// every reader and writer of them takes this lock.
    /// </summary>
    private readonly object gate = new(); private readonly Repository repo; private readonly IAnnouncements announcements; private readonly IDispatch dispatch; private readonly ILicenseAccess license;
    /// <summary>
    /// live is keyed by a generated row key; aliases maps "Source|ConnectionId|Id|Direction" of
    /// each signal stream to the live key it was merged into.
    /// </summary>
    private readonly List<Runtime> runtimes = new(); private readonly Dictionary<string,LiveCallView> live = new(); private readonly Dictionary<string,string> aliases = new();
    public TelephonyHub(Repository repo, IAnnouncements announcements, IDispatch dispatch, ILicenseAccess license) { this.repo = repo; this.announcements = announcements; this.dispatch = dispatch; this.license = license; }
    public int ActiveCalls { get { lock (gate) return runtimes.Sum(r => r.Sip?.ActiveCalls ?? 0); } }
    public int ObservedActiveCalls { get { lock(gate) return live.Values.Count(x=>!x.Ended.HasValue); } }
    public bool Ready { get { lock (gate) return runtimes.Any(r => r.SipReady || r.MonitorReady); } }
    public bool SipReady { get { lock (gate) return runtimes.Any(r => r.SipReady); } }
    public bool PrimarySipReady { get { lock (gate) return runtimes.FirstOrDefault(r => r.Id == "primary")?.SipReady ?? false; } }
    /// <summary>
    /// Without a running primary runtime, this returns a state built from false, false, null and
    /// null rather than null.
    /// </summary>
    public SipConnectionState PrimaryConnectionState { get { lock (gate) return runtimes.FirstOrDefault(r => r.Id == "primary")?.Sip?.ConnectionState ?? new(false,false,null,null); } }
    public IReadOnlyList<CallMeasurement> PrimaryMeasurements { get { lock (gate) return runtimes.FirstOrDefault(r => r.Id == "primary")?.Sip?.Measurements ?? Array.Empty<CallMeasurement>(); } }
    /// <summary>
    /// While nothing runs (before StartAsync or after Dispose), rows are built from the settings
    /// with status "Gestoppt", so the configured connections still appear. The primary row's
    /// SipConfigured checks only the server, unlike the additional rows.
    /// </summary>
    public IReadOnlyList<TelephonyConnectionSnapshot> Connections { get { lock(gate) {
        if (runtimes.Count > 0) return runtimes.Select(r => new TelephonyConnectionSnapshot { Id = r.Id, Name = r.Name, Server = r.Server, SipConfigured = r.SipConfigured, SipReady = r.SipReady, SipStatus = r.SipStatus, MonitorConfigured = r.MonitorConfigured, MonitorReady = r.MonitorReady, MonitorStatus = r.MonitorStatus, ActiveCalls = r.Sip?.ActiveCalls ?? 0 }).ToList();
        var set=repo.Settings; var rows=new List<TelephonyConnectionSnapshot>{new(){Id="primary",Name=set.PrimaryConnectionName,Server=set.Sip.Server,SipConfigured=!string.IsNullOrWhiteSpace(set.Sip.Server),SipStatus="Gestoppt",MonitorConfigured=set.FritzMonitor.Enabled&&!string.IsNullOrWhiteSpace(set.FritzMonitor.Host),MonitorStatus="Gestoppt"}};
        rows.AddRange(set.AdditionalConnections.Where(x=>x.Enabled).Select(x=>new TelephonyConnectionSnapshot{Id=x.Id,Name=x.Name,Server=x.Sip.Server,SipConfigured=x.SipEnabled&&!string.IsNullOrWhiteSpace(x.Sip.Server),SipStatus="Gestoppt",MonitorConfigured=x.FritzMonitor.Enabled&&!string.IsNullOrWhiteSpace(x.FritzMonitor.Host),MonitorStatus="Gestoppt"}));
        return rows;
    }}}
    /// <summary>
    /// Open calls sort before ended ones, newest start first, capped at 200. Rows are cloned under
    /// the lock, and contact names are looked up outside it on the clones, so the shared rows are
    /// never changed here.
    /// </summary>
    public IReadOnlyList<LiveCallView> LiveCalls { get { List<LiveCallView> rows; lock (gate) { UpdateDurations(); rows=live.Values.OrderBy(x=>x.Ended.HasValue).ThenByDescending(x=>x.Started).Take(200).Select(Clone).ToList(); } foreach(var item in rows) item.CallerName=repo.FindContact(item.RemoteNumber)?.Name??""; return rows; } }
    private static LiveCallView Clone(LiveCallView x)=>new(){Key=x.Key,Started=x.Started,Connected=x.Connected,Ended=x.Ended,ConnectionId=x.ConnectionId,Connection=x.Connection,Direction=x.Direction,RemoteNumber=x.RemoteNumber,CallerName=x.CallerName,LocalNumber=x.LocalNumber,State=x.State,Source=x.Source,Seconds=x.Seconds};
    /// <summary>
    /// Duration counts from connect if known, else from start: started 30 s ago and connected 10 s
    /// later gives 20.
    /// </summary>
    private void UpdateDurations(){var now=DateTimeOffset.UtcNow;foreach(var c in live.Values.Where(x=>!x.Ended.HasValue))c.Seconds=(int)(c.Connected.HasValue?now-c.Connected.Value:now-c.Started).TotalSeconds;}

    public async Task StartAsync(CancellationToken ct)
    {
        // Dispose runs first, so a repeated start replaces the running connections instead of
        // duplicating them.
        Dispose(); var all=repo.Settings;
        // The primary connection counts as enabled only when its SIP server is non-blank; a blank
        // name falls back to "Anlage 1".
        var definitions=new List<(string Id,string Name,bool Enabled,SipSettings Sip,FritzMonitorSettings Monitor)>{ ("primary",string.IsNullOrWhiteSpace(all.PrimaryConnectionName)?"Anlage 1":all.PrimaryConnectionName,!string.IsNullOrWhiteSpace(all.Sip.Server),Json.Clone(all.Sip),Json.Clone(all.FritzMonitor))};
        definitions.AddRange(all.AdditionalConnections.Where(x=>x.Enabled).Select(x=>(x.Id,string.IsNullOrWhiteSpace(x.Name)?"Weitere Anlage":x.Name,x.SipEnabled,Json.Clone(x.Sip),Json.Clone(x.FritzMonitor))));
        foreach(var d in definitions){
            // The runtime is listed before anything starts, so its status shows in Connections
            // even if starting fails.
            var r=new Runtime{Id=d.Id,Name=d.Name,Server=d.Sip.Server,SipConfigured=d.Enabled&&!string.IsNullOrWhiteSpace(d.Sip.Server),MonitorConfigured=d.Monitor.Enabled&&!string.IsNullOrWhiteSpace(d.Monitor.Host)}; lock(gate)runtimes.Add(r);
            if(r.SipConfigured){var sip=new SipHost(repo,announcements,dispatch,license,d.Sip,d.Id,d.Name);r.Sip=sip;r.SipStatus="SIP startet …";
                // The handlers update the runtime under the lock, then raise Status and Changed
                // outside it. The status is prefixed with the connection name.
                sip.Status+=s=>{lock(gate)r.SipStatus=s;Status?.Invoke(d.Name+": "+s);Changed?.Invoke();};sip.ReadyChanged+=v=>{lock(gate)r.SipReady=v;Changed?.Invoke();};sip.CallSignal+=Observe;
                // A failing SIP start is caught and shown as status, so the remaining connections
                // still start. Starts run one after another, so a slow one delays the rest.
                try{await sip.StartAsync(ct);}catch(Exception ex){lock(gate){r.SipReady=false;r.SipStatus="SIP-Fehler: "+ex.Message;}Status?.Invoke(d.Name+": "+r.SipStatus);}}
            // The monitor's Start is not awaited; its readiness arrives later through
            // StatusChanged.
            if(r.MonitorConfigured){var mon=new FritzCallMonitor(d.Id,d.Name,d.Monitor);r.Monitor=mon;r.MonitorStatus="CallMonitor startet …";mon.Signal+=Observe;mon.StatusChanged+=(v,s)=>{lock(gate){r.MonitorReady=v;r.MonitorStatus=s;}Status?.Invoke(d.Name+": "+s);Changed?.Invoke();};mon.Start(ct);}
        }
        if(!runtimes.Any(r=>r.SipConfigured||r.MonitorConfigured))Status?.Invoke("Noch keine Telefonanlage eingerichtet. Anschluss-Assistent öffnen.");
        Changed?.Invoke();
    }
    public void ObserveExternal(CallSignal signal) => Observe(signal);
    /// <summary>
    /// Correlates a signal with a live row, creating one when needed, then updates that row's
    /// numbers, source, state and end.
    /// </summary>
    private void Observe(CallSignal signal)
    {
        lock(gate){var aliasKey=$"{signal.Source}|{signal.ConnectionId}|{signal.Id}|{signal.Direction}";
            // A stream seen for the first time is merged into an open row with the same connection
            // and direction, a matching number and a start within 8 seconds. A SIP signal and a
            // monitor signal 3 s apart for the same caller thus share one row; otherwise a new key
            // is made.
            if(!aliases.TryGetValue(aliasKey,out var key)){var match=live.Values.FirstOrDefault(x=>!x.Ended.HasValue&&x.ConnectionId==signal.ConnectionId&&x.Direction==signal.Direction&&NumbersMatch(x.RemoteNumber,signal.RemoteNumber)&&Math.Abs((x.Started-signal.Time).TotalSeconds)<=8);key=match?.Key??Guid.NewGuid().ToString("N");aliases[aliasKey]=key;
                if(match==null)live[key]=new LiveCallView{Key=key,Started=signal.Time,ConnectionId=signal.ConnectionId,Connection=signal.ConnectionName,Direction=signal.Direction,RemoteNumber=signal.RemoteNumber,LocalNumber=signal.LocalNumber,State=signal.State,Source=signal.Source};}
            // Blank numbers never overwrite numbers already known.
            var c=live[key];if(!string.IsNullOrWhiteSpace(signal.RemoteNumber))c.RemoteNumber=signal.RemoteNumber;if(!string.IsNullOrWhiteSpace(signal.LocalNumber))c.LocalNumber=signal.LocalNumber;
            // A source is appended once, giving for example "A + B"; the check is a
            // case-insensitive substring test.
            if(!c.Source.Contains(signal.Source,StringComparison.OrdinalIgnoreCase))c.Source+=" + "+signal.Source;
            // Connected keeps the first "Verbunden" time; later ones are ignored.
            c.State=signal.State;if(signal.State=="Verbunden"&&c.Connected==null)c.Connected=signal.Time;
            // These states end the row. A duration supplied with the signal wins; otherwise it is
            // computed as in UpdateDurations, but up to the signal time.
            if(signal.State is "Beendet" or "Nicht erreicht" or "Abgebrochen" or "Fehler" or "Übergeben"){c.Ended=signal.Time;c.Seconds=signal.DurationSeconds??(int)((c.Connected.HasValue?signal.Time-c.Connected.Value:signal.Time-c.Started).TotalSeconds);}
            // Ended calls beyond the 150 most recently ended are dropped with their alias entries,
            // which bounds memory; a late signal for a dropped call starts a row of its own.
            foreach(var old in live.Values.Where(x=>x.Ended.HasValue).OrderByDescending(x=>x.Ended).Skip(150).ToList()){live.Remove(old.Key);foreach(var a in aliases.Where(x=>x.Value==old.Key).Select(x=>x.Key).ToList())aliases.Remove(a);}
        }
        // Events are raised after the lock is released, so handlers may read the hub's properties
        // without deadlocking.
        CallObserved?.Invoke(signal);Changed?.Invoke();
    }
    private static bool NumbersMatch(string a,string b)
    {
        static string Digits(string x)=>new string(x.Where(char.IsDigit).ToArray()).TrimStart('0');
        if(string.IsNullOrWhiteSpace(a)||string.IsNullOrWhiteSpace(b))return false;
        // Non-digit characters and leading zeros (trunk or international prefix) are ignored. A
        // suffix match needs at least 6 digits on the shorter side, so "0301234567" and
        // "+49301234567" match, but "4567" never matches a longer number. An empty or blank number
        // never matches, so such signals always start their own row.
        a=Digits(a);b=Digits(b);return a==b||(a.Length>=6&&b.EndsWith(a))||(b.Length>=6&&a.EndsWith(b));
    }
    /// <summary>
    /// The id goes to every SIP host; only a host that knows it can act on it.
    /// </summary>
    public void Hangup(string id){lock(gate)foreach(var r in runtimes)r.Sip?.Hangup(id);}
    /// <summary>
    /// Open rows are closed as "Gestoppt" but kept, so the table survives a restart. Clearing
    /// aliases makes any later signal start a new row. Components are disposed outside the lock,
    /// each in its own try, so one failure does not stop the others.
    /// </summary>
    public void Dispose()
    {List<Runtime> old;lock(gate){old=runtimes.ToList();runtimes.Clear();aliases.Clear();var now=DateTimeOffset.UtcNow;foreach(var c in live.Values.Where(x=>!x.Ended.HasValue)){c.Ended=now;c.State="Gestoppt";c.Seconds=(int)(c.Connected.HasValue?now-c.Connected.Value:now-c.Started).TotalSeconds;}}
        foreach(var r in old){try{r.Monitor?.Dispose();}catch{}try{r.Sip?.Dispose();}catch{}}Changed?.Invoke();
    }
    /// <summary>
    /// Per-connection state read by the properties; the status fields start at "Nicht eingerichtet"
    /// and "Aus" until the events report otherwise.
    /// </summary>
    private sealed class Runtime{public string Id="";public string Name="";public string Server="";public bool SipConfigured,SipReady;public string SipStatus="Nicht eingerichtet";public bool MonitorConfigured,MonitorReady;public string MonitorStatus="Aus";public SipHost? Sip;public FritzCallMonitor? Monitor;}
}
