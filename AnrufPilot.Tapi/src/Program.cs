/*
 * Bridges JSON lines on standard input and output to the Windows telephony API (TAPI) in
 * tapi32.dll. The main thread initializes TAPI, lists the line devices, starts a background
 * reader, then runs one JSON command per input line (open lines, dial, answer, redirect, drop,
 * watchdog settings) and writes each result as one JSON object. The reader pulls TAPI messages,
 * completes asynchronous requests stored in the shared pending table, and keeps per-call
 * dictionaries of device, direction, state and timestamps under a shared lock. A watchdog in the
 * same loop drops calls that stay too long in one state and frees handles whose drop never reaches
 * idle. Lines and TAPI are closed as Main exits.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AnrufPilot.Tapi;
internal static class Program
{
    /// <summary>
    /// TAPI message codes compared against the message field that lineGetMessage fills in.
    /// </summary>
    const uint LINE_CALLINFO=1, LINE_CALLSTATE=2, LINE_LINEDEVSTATE=8, LINE_REPLY=12, LINE_APPNEWCALL=23;
    const uint LINECALLPRIVILEGE_MONITOR=2, LINECALLPRIVILEGE_OWNER=4;
    const uint LINEMEDIAMODE_UNKNOWN=2, LINEMEDIAMODE_INTERACTIVEVOICE=4, LINEMEDIAMODE_AUTOMATEDVOICE=8;
    /// <summary>
    /// Call states are single-bit values, so StateName and the watchdog compare each one exactly;
    /// any other value is shown in hex.
    /// </summary>
    const uint IDLE=1,OFFERING=2,ACCEPTED=4,DIALTONE=8,DIALING=0x10,RINGBACK=0x20,BUSY=0x40,SPECIALINFO=0x80,CONNECTED=0x100,PROCEEDING=0x200,ONHOLD=0x400,CONFERENCED=0x800,ONHOLDPENDCONF=0x1000,ONHOLDPENDTRANSFER=0x2000,DISCONNECTED=0x4000,UNKNOWN=0x8000;
    /// <summary>
    /// app and deviceCount come from lineInitializeExW and are used by every later TAPI call; watch
    /// cancels the reader loop; output serializes writes from the main and reader threads.
    /// </summary>
    static uint app,deviceCount; static CancellationTokenSource watch=new(); static readonly object output=new();
    /// <summary>
    /// gate guards every call and line dictionary below; lines maps device id to line handle,
    /// lineDevices maps line handle back to device id, and callDevices maps call handle to device
    /// id.
    /// </summary>
    static readonly object gate=new(); static readonly Dictionary<uint,uint> lines=new(), lineDevices=new(), callDevices=new();
    static readonly Dictionary<uint,string> lineNames=new();
    static readonly Dictionary<uint,string> callDirections=new();
    static readonly Dictionary<uint,uint> callStates=new();
    /// <summary>
    /// Per-call timestamps: last event of any kind, start of the current state, start of the
    /// connected phase, and when the watchdog asked for a drop.
    /// </summary>
    static readonly Dictionary<uint,DateTimeOffset> callLastEventUtc=new(), callStateSinceUtc=new(), callConnectedSinceUtc=new(), recoveryRequestedUtc=new();
    /// <summary>
    /// Keyed by the positive request id that asynchronous TAPI functions return; guarded by its own
    /// lock rather than gate.
    /// </summary>
    static readonly Dictionary<int,PendingOperation> pending=new();
    /// <summary>
    /// Watchdog settings, changed only by the "watchdog" command; the defaults apply until that
    /// command arrives.
    /// </summary>
    static bool watchdogEnabled=true;
    static int watchdogRingingSeconds=180;
    static int watchdogSetupSeconds=180;
    static int watchdogDisconnectedSeconds=20;
    /// <summary>
    /// Zero switches off the connected-duration limit.
    /// </summary>
    static int watchdogConnectedMinutes=0;
    /// <summary>
    /// Only the reader thread reads and writes this; it throttles watchdog runs to one every two
    /// seconds.
    /// </summary>
    static DateTimeOffset nextWatchdogUtc=DateTimeOffset.MinValue;

    /// <summary>
    /// Caller, called and connected strings stay empty when call info cannot be read.
    /// </summary>
    sealed class CallData
    {
        public uint Device;
        public string Caller="";
        public string CallerName="";
        public string Called="";
        public string CalledName="";
        public string Connected="";
        public string ConnectedName="";
    }
    /// <summary>
    /// Buffer is nonzero only for dials, where TAPI writes the new call handle into it; Device is
    /// set for dials and watchdog drops.
    /// </summary>
    sealed record PendingOperation(string Type,uint Call,nint Buffer,uint Device);
    /// <summary>
    /// Matches the native layout passed to lineInitializeExW; Total is set to this struct's own
    /// size before the call.
    /// </summary>
    struct Init { public uint Total,Needed,Used,Options; public nint Event; public nuint CompletionKey; }
    /// <summary>
    /// Fields follow the native call-info header in order, so the string size and offset pairs land
    /// at the right positions when the buffer is marshalled.
    /// </summary>
    struct CallInfo {
        public uint Total,Needed,Used,Line,LineId,AddressId,Bearer,Rate,Media,AppSpecific,CallId,RelatedId,ParamFlags,States,MonitorDigits,MonitorMedia,DialPause,DialSpeed,DigitDuration,WaitForDialtone,Origin,Reason,Completion,Owners,Monitors,Country,Trunk,CallerFlags,CallerIdSize,CallerIdOffset,CallerIdNameSize,CallerIdNameOffset,CalledFlags,CalledIdSize,CalledIdOffset,CalledIdNameSize,CalledIdNameOffset,ConnectedFlags,ConnectedIdSize,ConnectedIdOffset,ConnectedIdNameSize,ConnectedIdNameOffset,RedirectionFlags,RedirectionIdSize,RedirectionIdOffset,RedirectionIdNameSize,RedirectionIdNameOffset,RedirectingFlags,RedirectingIdSize,RedirectingIdOffset,RedirectingIdNameSize,RedirectingIdNameOffset;
    }
    /// <summary>
    /// Layout of one message as lineGetMessage writes it; its size is reported in the ready
    /// message.
    /// </summary>
    struct NativeMessage { public uint Device, Message; public nuint Instance, Param1, Param2, Param3; }

    /// <summary>
    /// Negative return values from these functions are errors (see Check); asynchronous ones return
    /// a positive request id that a later LINE_REPLY completes.
    /// </summary>
    [DllImport("tapi32.dll",CharSet=CharSet.Unicode)] static extern int lineInitializeExW(out uint app,nint instance,nint callback,string name,out uint devices,ref uint version,ref Init p);
    [DllImport("tapi32.dll")] static extern int lineNegotiateAPIVersion(uint app,uint device,uint low,uint high,out uint version,nint extension);
    [DllImport("tapi32.dll",CharSet=CharSet.Unicode)] static extern int lineGetDevCapsW(uint app,uint device,uint version,uint extension,nint caps);
    [DllImport("tapi32.dll",CharSet=CharSet.Unicode)] static extern int lineOpenW(uint app,uint device,out uint line,uint version,uint extension,nuint callback,uint privileges,uint media,nint parameters);
    [DllImport("tapi32.dll")] static extern int lineGetMessage(uint app,out NativeMessage message,uint timeout);
    [DllImport("tapi32.dll",CharSet=CharSet.Unicode)] static extern int lineGetCallInfoW(uint call,nint info);
    [DllImport("tapi32.dll",CharSet=CharSet.Unicode)] static extern int lineRedirectW(uint call,string destination,uint country);
    [DllImport("tapi32.dll",CharSet=CharSet.Unicode)] static extern int lineMakeCallW(uint line,nint callHandleBuffer,string destination,uint country,nint parameters);
    [DllImport("tapi32.dll")] static extern int lineAnswer(uint call,nint userInfo,uint size);
    [DllImport("tapi32.dll")] static extern int lineDrop(uint call,nint userInfo,uint size);
    [DllImport("tapi32.dll")] static extern int lineSetCallPrivilege(uint call,uint privilege);
    [DllImport("tapi32.dll")] static extern int lineDeallocateCall(uint call);
    [DllImport("tapi32.dll")] static extern int lineClose(uint line);
    [DllImport("tapi32.dll")] static extern int lineShutdown(uint app);
    /// <summary>
    /// The lock keeps each JSON object on its own complete line even when both threads emit at
    /// once.
    /// </summary>
    static void Emit(object value){ lock(output){ Console.WriteLine(JsonSerializer.Serialize(value)); } }
    static int Main()
    {
        // Off Windows the bridge continues only when libtapi32.so sits next to the executable.
        if(!OperatingSystem.IsWindows()&&!File.Exists(Path.Combine(AppContext.BaseDirectory,"libtapi32.so"))){Emit(new{type="error",message="TAPI benötigt Windows."});return 1;}
        try
        {
            // Initialization failure throws through Check into the outer catch, which reports the
            // error and returns 1.
            uint version=0x20000;Init p=new(){Total=(uint)Marshal.SizeOf<Init>(),Options=2};Check(lineInitializeExW(out app,0,0,"SelriRen CTI",out deviceCount,ref version,ref p));
            // tapiBits is a fixed value, while bridgeBits reflects the running process's pointer
            // size.
            Emit(new{type="ready",bridgeBits=IntPtr.Size*8,tapiBits=32,messageBytes=Marshal.SizeOf<NativeMessage>()});
            ListDevices();
            // The reader starts only after TAPI is initialized and the device list is sent.
            watch=new();var reader=Task.Run(()=>ReadEvents(watch.Token));
            string? line;while((line=Console.ReadLine())!=null)
            {
                try
                {
                    // Each input line must be one JSON object with a "command" string; a parse or
                    // command failure is reported as an error and the loop goes on with the next
                    // line. Unknown commands do nothing.
                    using var doc=JsonDocument.Parse(line);var request=doc.RootElement;var cmd=request.GetProperty("command").GetString();
                    switch(cmd)
                    {
                        case "list":ListDevices();break;
                        // OpenMany closes all open lines first, so monitor replaces the monitored
                        // set with this one device instead of adding to it.
                        case "monitor":{uint device=request.GetProperty("device").GetUInt32();bool redirect=request.TryGetProperty("redirect",out var x)&&x.GetBoolean();OpenMany(new[]{(device,redirect)});Emit(new{type="monitoring",devices=new[]{device},device,redirect});break;}
                        // Here the per-device "owner" flag controls the same owner privilege that
                        // "redirect" controls for a single monitor.
                        case "monitor_many":{var ds=request.GetProperty("devices").EnumerateArray().Select(x=>(device:x.GetProperty("device").GetUInt32(),owner:x.TryGetProperty("owner",out var o)&&o.GetBoolean())).ToList();OpenMany(ds);Emit(new{type="monitoring",devices=ds.Select(x=>x.device).ToArray()});break;}
                        // The TAPI call runs while the pending lock is held, so the reader cannot
                        // handle the LINE_REPLY before its entry is stored; Request takes the same
                        // lock again, which Monitor allows.
                        case "redirect":{uint call=ParseCall(request);string destination=request.GetProperty("destination").GetString()??"";ValidateNumber(destination);EnsureOwner(call);lock(pending)Request("redirect",call,lineRedirectW(call,destination,0));break;}
                        // Dialing needs a line already opened by monitor or monitor_many.
                        case "dial":{uint dev=request.GetProperty("device").GetUInt32();string destination=request.GetProperty("destination").GetString()??"";ValidateNumber(destination);uint handle;lock(gate){if(!lines.TryGetValue(dev,out handle))throw new InvalidOperationException("TAPI-Leitung wird nicht überwacht.");}
                            // TAPI writes the new call handle into this 4-byte buffer; it is freed
                            // right away on an exception or an error result.
                            nint buf=Marshal.AllocHGlobal(4);Marshal.WriteInt32(buf,0);lock(pending){int reply;try{reply=lineMakeCallW(handle,buf,destination,0,0);}catch{Marshal.FreeHGlobal(buf);throw;}if(reply<0){Marshal.FreeHGlobal(buf);Check(reply);}
                            // For a positive reply the buffer passes to the pending entry and is
                            // freed when the LINE_REPLY arrives or in CloseLines; for reply 0 the
                            // handle is read now and the call is recorded as outgoing, with the
                            // state UNKNOWN until a state message arrives.
                            if(reply>0){pending[reply]=new("dial",0,buf,dev);Emit(new{type="dial_pending",device=dev,requestId=reply});break;}}uint call=(uint)Marshal.ReadInt32(buf);Marshal.FreeHGlobal(buf);if(call!=0)lock(gate){var now=DateTimeOffset.UtcNow;callDevices[call]=dev;callDirections[call]="Ausgehend";callLastEventUtc[call]=now;if(callStates.TryAdd(call,UNKNOWN))callStateSinceUtc[call]=now;else callStateSinceUtc.TryAdd(call,now);}Emit(new{type="dial_success",device=dev,call=call.ToString(),requestId=0});break;}
                        case "answer":{uint call=ParseCall(request);EnsureOwner(call);lock(pending)Request("answer",call,lineAnswer(call,0,0));break;}
                        // Same reply handling as Request, written out inline.
                        case "drop":{uint call=ParseCall(request);EnsureOwner(call);lock(pending){int reply=lineDrop(call,0,0);if(reply<0)Check(reply);if(reply>0){pending[reply]=new("drop",call,0,0);Emit(new{type="drop_pending",call=call.ToString(),requestId=reply});break;}}Emit(new{type="drop_success",call=call.ToString(),requestId=0});break;}
                        // An omitted "enabled" turns the watchdog on; values outside the ranges
                        // are clamped, so ringingSeconds 10 becomes 30 and disconnectedSeconds 600
                        // becomes 300.
                        case "watchdog":{watchdogEnabled=!request.TryGetProperty("enabled",out var e)||e.GetBoolean();if(request.TryGetProperty("ringingSeconds",out var v))watchdogRingingSeconds=Math.Clamp(v.GetInt32(),30,1800);if(request.TryGetProperty("setupSeconds",out v))watchdogSetupSeconds=Math.Clamp(v.GetInt32(),30,1800);if(request.TryGetProperty("disconnectedSeconds",out v))watchdogDisconnectedSeconds=Math.Clamp(v.GetInt32(),5,300);if(request.TryGetProperty("connectedMinutes",out v))watchdogConnectedMinutes=Math.Clamp(v.GetInt32(),0,1440);Emit(new{type="watchdog_config",enabled=watchdogEnabled,ringingSeconds=watchdogRingingSeconds,setupSeconds=watchdogSetupSeconds,disconnectedSeconds=watchdogDisconnectedSeconds,connectedMinutes=watchdogConnectedMinutes});break;}
                        // force=true also drops calls whose earlier drop request is still open.
                        case "release_all":ReleaseTrackedCalls("manuell",true);break;
                        case "close":CloseLines();break;case "stop":break;
                    }
                    // stop ends the loop only after the switch, so the command still goes through
                    // the error handling.
                    if(cmd=="stop")break;
                }catch(Exception ex){Emit(new{type="error",message=ex.Message});}
            }
            watch.Cancel();
            // Waits at most 1.5 seconds; with the 500 ms lineGetMessage timeout the reader
            // normally sees the cancellation within that time.
            reader.Wait(1500);
            return 0;
        }catch(Exception ex){Emit(new{type="error",message=ex.Message});return 1;}
        finally
        {
            // Runs on normal exit, on stop and on initialization failure.
            CloseLines();
            if(app!=0)lineShutdown(app);
        }
    }
    /// <summary>
    /// Call handles travel as decimal strings in JSON; zero or unparsable values are rejected.
    /// </summary>
    static uint ParseCall(JsonElement request)
    {
        if(!uint.TryParse(request.GetProperty("call").GetString()??"",out uint call)||call==0)
            throw new InvalidOperationException("Ungültige TAPI-Anrufkennung.");
        return call;
    }
    /// <summary>
    /// Accepts 1 to 40 characters of digits, '*', '#' and '+'; "+4930123" passes, "030 123" fails
    /// because of the space.
    /// </summary>
    static void ValidateNumber(string value)
    {
        if(!Regex.IsMatch(value,"^[0-9*#+]{1,40}$"))
            throw new InvalidOperationException("Ungültiges TAPI-Ziel.");
    }
    /// <summary>
    /// Redirect, answer and drop need owner privilege on the call, which is requested here before
    /// each of them.
    /// </summary>
    static void EnsureOwner(uint call)
    {
        Check(lineSetCallPrivilege(call,LINECALLPRIVILEGE_OWNER));
    }
    /// <summary>
    /// Negative results throw; a positive result is an asynchronous request id stored for the
    /// reader to finish; zero means the call finished at once.
    /// </summary>
    static void Request(string type,uint call,int result)
    {
        if(result<0)Check(result);
        if(result>0)
        {
            lock(pending)pending[result]=new(type,call,0,0);
            Emit(new{type=type+"_pending",call=call.ToString(),requestId=result});
            return;
        }
        Emit(new{type=type+"_success",call=call.ToString(),requestId=0});
    }

    /// <summary>
    /// Opens lines for the requested devices after closing every open line, which also discards all
    /// call tracking and pending requests.
    /// </summary>
    static void OpenMany(IEnumerable<(uint device,bool redirect)> requested)
    {
        // Duplicate devices are merged and owner privilege is kept if any entry asks for it:
        // (3,false) and (3,true) become one (3,true).
        var ds=requested.GroupBy(x=>x.device).Select(g=>(device:g.Key,redirect:g.Any(x=>x.redirect))).ToList();
        // Checked before closing anything, so one invalid id leaves the current lines open.
        if(ds.Any(x=>x.device>=deviceCount))throw new InvalidOperationException("Mindestens eine TAPI-Leitung existiert nicht.");
        CloseLines();
        foreach(var request in ds)
        {
            // Scratch space for the extension id written by lineNegotiateAPIVersion; freed after
            // each device.
            nint extensionId=Marshal.AllocHGlobal(16);
            try
            {
                Check(lineNegotiateAPIVersion(app,request.device,0x10004,0x20000,out uint api,extensionId));
                uint media=LINEMEDIAMODE_INTERACTIVEVOICE,priv=request.redirect?LINECALLPRIVILEGE_MONITOR|LINECALLPRIVILEGE_OWNER:LINECALLPRIVILEGE_MONITOR;
                // The callback instance is the device id plus one, which ReadEvents reverses to
                // find the device a message belongs to.
                Check(lineOpenW(app,request.device,out uint line,api,0,request.device+1,priv,media,0));
                lock(gate){lines[request.device]=line;lineDevices[line]=request.device;if(!lineNames.ContainsKey(request.device))lineNames[request.device]="TAPI "+request.device;}
                Emit(new{type="line_opened",device=request.device,name=lineNames.GetValueOrDefault(request.device,"TAPI "+request.device),media,privilege=priv,redirect=(priv&LINECALLPRIVILEGE_OWNER)!=0});
            }finally{Marshal.FreeHGlobal(extensionId);}
        }
    }
    /// <summary>
    /// Takes the handles out under the locks first and calls lineClose outside them, so the reader
    /// is not blocked during closing.
    /// </summary>
    static void CloseLines()
    {
        List<uint> values;
        lock(gate){values=lines.Values.ToList();lines.Clear();lineDevices.Clear();callDevices.Clear();callDirections.Clear();callStates.Clear();callLastEventUtc.Clear();callStateSinceUtc.Clear();callConnectedSinceUtc.Clear();recoveryRequestedUtc.Clear();}
        List<nint> buffers;
        // Buffers of pending dials are freed here because their LINE_REPLY will no longer be
        // handled after the entries are cleared; only after the lines are closed, so a dial
        // completing meanwhile cannot write its call handle into freed memory.
        lock(pending){buffers=pending.Values.Where(x=>x.Buffer!=0).Select(x=>x.Buffer).ToList();pending.Clear();}
        foreach(uint v in values)
        {
            try{lineClose(v);}catch{}
        }
        foreach(nint buffer in buffers)
        {
            try{Marshal.FreeHGlobal(buffer);}catch{}
        }
    }
    /// <summary>
    /// Formats the negative code as unsigned hex, for example -1 becomes 0xFFFFFFFF.
    /// </summary>
    static void Check(int result){if(result<0)throw new InvalidOperationException($"TAPI meldet Fehler 0x{(uint)result:X8}. Leitung, Treiber-Bitness und unterstützte Funktion prüfen.");}
    /// <summary>
    /// Builds the device list for output and caches line names for later events; a device that
    /// fails negotiation or caps still appears with an error entry.
    /// </summary>
    static void ListDevices()
    {
        var list=new List<object>();
        var names=new Dictionary<uint,string>();
        for(uint i=0;i<deviceCount;i++)
        {
            nint extensionId=Marshal.AllocHGlobal(16),caps=Marshal.AllocHGlobal(65536);
            try
            {
                Check(lineNegotiateAPIVersion(app,i,0x10004,0x20000,out uint v,extensionId));
                // The first int of the 64 KiB buffer is set to the buffer size before TAPI fills
                // it.
                Marshal.WriteInt32(caps,65536);Check(lineGetDevCapsW(app,i,v,0,caps));
                // Name size, name offset and string format are read at fixed byte offsets of the
                // caps structure; format 3 is treated as Unicode.
                int size=Marshal.ReadInt32(caps,32),offset=Marshal.ReadInt32(caps,36),format=Marshal.ReadInt32(caps,40);
                string name=ReadString(caps,offset,size,format==3);if(string.IsNullOrWhiteSpace(name))name="TAPI-Leitung "+i;
                names[i]=name;
                list.Add(new{id=i,name=name,apiVersion=v});
            }catch(Exception ex){list.Add(new{id=i,name="Nicht verfügbar",error=ex.Message});}
            finally{Marshal.FreeHGlobal(extensionId);Marshal.FreeHGlobal(caps);}
        }
        // Names are merged after the loop, so devices that failed keep any name cached earlier.
        lock(gate)foreach(var entry in names)lineNames[entry.Key]=entry.Value;
        Emit(new{type="devices",items=list});
    }
    /// <summary>
    /// Returns an empty string when the range is empty or would run past the 64 KiB buffer.
    /// </summary>
    static string ReadString(nint mem,int offset,int size,bool unicode)
    {
        if(size<=0||offset<0||offset+size>65536)return "";
        // For Unicode the size counts bytes, so 10 bytes give 5 UTF-16 characters; trailing NULs
        // are trimmed after.
        string? s=unicode?Marshal.PtrToStringUni(mem+offset,size/2):Marshal.PtrToStringAnsi(mem+offset,size);
        return s?.TrimEnd('\0')??"";
    }
    /// <summary>
    /// Reads caller, called and connected ids and names for a call and settles which device it
    /// belongs to, storing that in callDevices.
    /// </summary>
    static CallData Call(uint call,uint fallbackDevice)
    {
        nint info=Marshal.AllocHGlobal(65536);
        try
        {
            Marshal.WriteInt32(info,65536);
            // When call info cannot be read, the fallback device is recorded and returned with
            // empty strings.
            if(lineGetCallInfoW(call,info)<0)
            {
                lock(gate)callDevices[call]=fallbackDevice;
                return new()
                {
                    Device=fallbackDevice
                };
            }
            // Only the fixed header is marshalled; the strings are read from the same buffer via
            // their offsets, all as Unicode because the W function is used.
            var ci=Marshal.PtrToStructure<CallInfo>(info);
            uint dev;
            lock(gate)
            {
                // Device order: the device of the call's line handle, then the one already
                // recorded for the call, then the fallback.
                if(!lineDevices.TryGetValue(ci.Line,out dev)&&!callDevices.TryGetValue(call,out dev))dev=fallbackDevice;
                // Zero is treated as no device, so a fallback of 5 replaces a looked-up 0.
                if(dev==0&&fallbackDevice!=0)dev=fallbackDevice;
                callDevices[call]=dev;
            }
            return new()
            {
                Device=dev,
                Caller=ReadString(info,(int)ci.CallerIdOffset,(int)ci.CallerIdSize,true),
                CallerName=ReadString(info,(int)ci.CallerIdNameOffset,(int)ci.CallerIdNameSize,true),
                Called=ReadString(info,(int)ci.CalledIdOffset,(int)ci.CalledIdSize,true),
                CalledName=ReadString(info,(int)ci.CalledIdNameOffset,(int)ci.CalledIdNameSize,true),
                Connected=ReadString(info,(int)ci.ConnectedIdOffset,(int)ci.ConnectedIdSize,true),
                ConnectedName=ReadString(info,(int)ci.ConnectedIdNameOffset,(int)ci.ConnectedIdNameSize,true)
            };
        }finally{Marshal.FreeHGlobal(info);}
    }
    static string StateName(uint s)=>s switch{IDLE=>"Beendet",OFFERING=>"Klingelt",ACCEPTED=>"Angenommen",DIALTONE=>"Wählton",DIALING=>"Wählt",RINGBACK=>"Freizeichen",BUSY=>"Besetzt",SPECIALINFO=>"Sonderinfo",CONNECTED=>"Verbunden",PROCEEDING=>"Verbindungsaufbau",ONHOLD=>"Gehalten",CONFERENCED=>"Konferenz",ONHOLDPENDCONF=>"Halten/Konferenz",ONHOLDPENDTRANSFER=>"Halten/Transfer",DISCONNECTED=>"Getrennt",UNKNOWN=>"Unbekannt",_=>$"0x{s:X}"};
    /// <summary>
    /// Runs on the background task until cancelled; the 500 ms timeout keeps the loop and the
    /// watchdog running even when no messages arrive.
    /// </summary>
    static void ReadEvents(CancellationToken ct)
    {
        while(!ct.IsCancellationRequested)
        {
            int r=lineGetMessage(app,out var m,500);
            var utcNow=DateTimeOffset.UtcNow;
            // Watchdog errors are reported as trace lines and never stop message handling.
            if(utcNow>=nextWatchdogUtc)
            {
                nextWatchdogUtc=utcNow.AddSeconds(2);
                try{EvaluateStaleCalls(utcNow);}
                catch(Exception ex){Emit(new{type="trace",message="TAPI-Watchdog Fehler: "+ex.Message});}
            }
            // A failed or timed-out lineGetMessage leaves no message to handle.
            if(r<0)continue;
            if(m.Message==LINE_REPLY)
            {
                // For LINE_REPLY the first parameter carries the request id and the second the
                // result, zero meaning success.
                int id=(int)m.Param1,result=(int)m.Param2;
                // The reply id is removed from pending under its lock before any use, so a reply
                // is handled at most once; a LINE_REPLY with no matching entry is skipped. Requests
                // hold this lock from their TAPI call until their entry is stored.
                PendingOperation? op;lock(pending){if(!pending.Remove(id,out op))continue;}
                if(op==null)continue;
                uint call=op.Call;
                // For dials TAPI has written the call handle into the buffer by now; the buffer is
                // freed even if reading fails.
                if(op.Buffer!=0){try{call=(uint)Marshal.ReadInt32(op.Buffer);}finally{Marshal.FreeHGlobal(op.Buffer);}
                    // Only a successful dial with a nonzero handle is tracked, as an outgoing
                    // call.
                    if(result==0&&call!=0)lock(gate){var now=DateTimeOffset.UtcNow;callDevices[call]=op.Device;callDirections[call]="Ausgehend";callLastEventUtc[call]=now;if(callStates.TryAdd(call,UNKNOWN))callStateSinceUtc[call]=now;else callStateSinceUtc.TryAdd(call,now);}}
                Emit(new{type=op.Type+(result==0?"_success":"_error"),call=call.ToString(),device=op.Device,requestId=id,result});continue;
            }
            // Reverses the device+1 instance set in OpenMany; an instance of 0 or 1 both give
            // device 0, which the code below treats as unknown.
            uint instanceDevice=m.Instance>0?(uint)m.Instance-1:0U;
            if(m.Message==LINE_APPNEWCALL)
            {
                // For call messages the device field holds the call handle, which is the key in
                // every call dictionary.
                uint call=(uint)m.Param2,dev=instanceDevice;
                // When the instance gives no device, the line handle in the device field is mapped
                // back to its device.
                lock(gate){if(dev==0&&lineDevices.TryGetValue(m.Device,out var mapped))dev=mapped;
                    if(call!=0){var now=DateTimeOffset.UtcNow;callDevices[call]=dev;callLastEventUtc[call]=now;if(callStates.TryAdd(call,UNKNOWN))callStateSinceUtc[call]=now;else callStateSinceUtc.TryAdd(call,now);}}
                Emit(new{type="trace",message="LINE_APPNEWCALL",device=dev,call=call.ToString(),privilege=(ulong)m.Param3});
            }
            else if(m.Message==LINE_CALLINFO)
            {
                // Call info may arrive before any state; the call is then tracked as UNKNOWN, with
                // its state timer starting now.
                uint fallback=0,state;string direction;lock(gate){var now=DateTimeOffset.UtcNow;fallback=callDevices.GetValueOrDefault(m.Device,instanceDevice);state=callStates.GetValueOrDefault(m.Device,UNKNOWN);direction=callDirections.GetValueOrDefault(m.Device,"Unbekannt");callLastEventUtc[m.Device]=now;if(!callStates.ContainsKey(m.Device)){callStates[m.Device]=UNKNOWN;callStateSinceUtc[m.Device]=now;}else callStateSinceUtc.TryAdd(m.Device,now);}
                if(fallback==0 && instanceDevice!=0)fallback=instanceDevice;var details=Call(m.Device,fallback);string name;lock(gate)name=lineNames.GetValueOrDefault(details.Device,"TAPI "+details.Device);
                Emit(new{type="call",call=m.Device.ToString(),device=details.Device,line=instanceDevice,lineName=name,state,stateName=StateName(state),direction,caller=details.Caller,callerName=details.CallerName,called=details.Called,calledName=details.CalledName,connected=details.Connected,connectedName=details.ConnectedName,ownerPrivilege=true});
            }
            else if(m.Message==LINE_CALLSTATE)
            {
                // The device is taken from what is recorded for the call, or else from the line
                // instance.
                uint s=(uint)m.Param1;uint mapped;lock(gate)mapped=callDevices.GetValueOrDefault(m.Device,instanceDevice);
                uint fallback=mapped!=0 || instanceDevice==0?mapped:instanceDevice;
                var details=Call(m.Device,fallback);lock(gate){if(details.Device==0 && instanceDevice!=0){details.Device=instanceDevice;callDevices[m.Device]=instanceDevice;}}
                string name;lock(gate)name=lineNames.GetValueOrDefault(details.Device,"TAPI "+details.Device);
                string direction;
                lock(gate)
                {
                    var now=DateTimeOffset.UtcNow;
                    var previous=callStates.GetValueOrDefault(m.Device,UNKNOWN);
                    // A repeated state keeps its start time, so the watchdog measures time since
                    // the state was first entered.
                    bool changed=previous!=s || !callStateSinceUtc.ContainsKey(m.Device);
                    callStates[m.Device]=s;
                    callLastEventUtc[m.Device]=now;
                    if(changed)
                    {
                        callStateSinceUtc[m.Device]=now;
                        // A state change clears a pending drop request, so the forced-release
                        // timer does not fire for a call that moved on.
                        recoveryRequestedUtc.Remove(m.Device);
                    }
                    // The connected timer restarts on each change among these states: CONNECTED at
                    // 10:00 then ONHOLD at 10:05 measures from 10:05.
                    if(s==ACCEPTED || s==CONNECTED || s==ONHOLD || s==CONFERENCED)
                    {
                        if(changed || !callConnectedSinceUtc.ContainsKey(m.Device))
                            callConnectedSinceUtc[m.Device]=now;
                    }
                    else if(s==IDLE || s==DISCONNECTED)
                    {
                        callConnectedSinceUtc.Remove(m.Device);
                    }
                    // OFFERING marks incoming and dialing-type states mark outgoing; other states
                    // keep the direction already recorded.
                    if(s==OFFERING)callDirections[m.Device]="Eingehend";
                    else if(s==DIALTONE||s==DIALING||s==RINGBACK||s==PROCEEDING)callDirections[m.Device]="Ausgehend";
                    direction=callDirections.GetValueOrDefault(m.Device,s==OFFERING?"Eingehend":"Unbekannt");
                }
                Emit(new{type="call",call=m.Device.ToString(),device=details.Device,line=instanceDevice,lineName=name,state=s,stateName=StateName(s),direction=direction,caller=details.Caller,callerName=details.CallerName,called=details.Called,calledName=details.CalledName,connected=details.Connected,connectedName=details.ConnectedName,privilege=(ulong)m.Param3});
                // IDLE ends tracking: every entry for the call is removed after its final event is
                // sent, and the handle is deallocated.
                if(s==IDLE)
                {
                    lock(gate){callDevices.Remove(m.Device);callDirections.Remove(m.Device);callStates.Remove(m.Device);callLastEventUtc.Remove(m.Device);callStateSinceUtc.Remove(m.Device);callConnectedSinceUtc.Remove(m.Device);recoveryRequestedUtc.Remove(m.Device);}
                    try{lineDeallocateCall(m.Device);}catch{}
                }
            }
            else if(m.Message==LINE_LINEDEVSTATE)
                Emit(new{type="trace",message="LINE_LINEDEVSTATE",device=instanceDevice,param1=(ulong)m.Param1,param2=(ulong)m.Param2,param3=(ulong)m.Param3});
        }
    }
    /// <summary>
    /// Finds calls stuck too long in their state and requests drops, then force-frees calls whose
    /// drop got no state change within 12 seconds.
    /// </summary>
    static void EvaluateStaleCalls(DateTimeOffset now)
    {
        if(!watchdogEnabled)return;
        var stale=new List<uint>();
        lock(gate)
        {
            foreach(var pair in callStates)
            {
                var call=pair.Key;
                var state=pair.Value;
                if(call==0 || state==IDLE)continue;
                // Falls back to the last event time, and then to now, which gives age 0 and never
                // marks the call stale.
                var since=callStateSinceUtc.GetValueOrDefault(call,callLastEventUtc.GetValueOrDefault(call,now));
                var age=(now-since).TotalSeconds;
                // With the default 180 seconds, a call OFFERING since 10:00:00 is stale at
                // 10:03:00; DISCONNECTED calls use the shorter limit.
                bool staleCall=(state==OFFERING && age>=watchdogRingingSeconds)
                    || ((state==PROCEEDING||state==DIALTONE||state==DIALING||state==RINGBACK||state==BUSY||state==SPECIALINFO||state==ONHOLDPENDCONF||state==ONHOLDPENDTRANSFER||state==UNKNOWN) && age>=watchdogSetupSeconds)
                    || (state==DISCONNECTED && age>=watchdogDisconnectedSeconds);
                // Only when connectedMinutes is above zero; with 60, a call connected since 10:00
                // becomes stale at 11:00.
                if(!staleCall && watchdogConnectedMinutes>0 && (state==ACCEPTED || state==CONNECTED || state==ONHOLD || state==CONFERENCED)
                   && callConnectedSinceUtc.TryGetValue(call,out var connectedSince)
                   && (now-connectedSince)>=TimeSpan.FromMinutes(watchdogConnectedMinutes))
                    staleCall=true;
                if(staleCall)stale.Add(call);
            }
        }
        // Drops are requested outside gate because TryReleaseTrackedCall takes the lock itself and
        // calls TAPI.
        foreach(var call in stale)
            TryReleaseTrackedCall(call,"Watchdog",false,now);
        var forced=new List<uint>();
        lock(gate)
        {
            // recoveryRequestedUtc is set by each drop request and cleared by any state change, so
            // this catches calls that never reacted.
            foreach(var entry in recoveryRequestedUtc)
                if((now-entry.Value)>=TimeSpan.FromSeconds(12))forced.Add(entry.Key);
        }
        foreach(var call in forced)
            ForceDeallocate(call,"Watchdog: TAPI meldete nach Auflegeversuch kein IDLE");
    }
    /// <summary>
    /// Requests a drop for every tracked call that is not idle and reports how many were found.
    /// </summary>
    static void ReleaseTrackedCalls(string reason,bool force)
    {
        List<uint> values;
        lock(gate)values=callStates.Where(x=>x.Key!=0&&x.Value!=IDLE).Select(x=>x.Key).Distinct().ToList();
        foreach(var call in values)
            TryReleaseTrackedCall(call,reason,force,DateTimeOffset.UtcNow);
        Emit(new{type="release_all_requested",reason,count=values.Count});
    }
    static void TryReleaseTrackedCall(uint call,string reason,bool force,DateTimeOffset now)
    {
        uint device,state;string direction;
        lock(gate)
        {
            if(!callStates.TryGetValue(call,out state)||state==IDLE)return;
            // Without force a call gets at most one drop request until its state changes or it is
            // removed.
            if(recoveryRequestedUtc.ContainsKey(call)&&!force)return;
            recoveryRequestedUtc[call]=now;
            device=callDevices.GetValueOrDefault(call,0U);
            direction=callDirections.GetValueOrDefault(call,"Unbekannt");
        }
        try
        {
            EnsureOwner(call);
            int result=lineDrop(call,0,0);
            if(result<0)throw new InvalidOperationException($"lineDrop 0x{(uint)result:X8}");
            if(result>0)
                lock(pending)pending[result]=new("watchdog_drop",call,0,device);
            Emit(new{type="trace",message=$"TAPI-Watchdog: Auflegen angefordert · Call {call} · {StateName(state)} · {reason}",call=call.ToString(),device,direction,state,stateName=StateName(state),requestId=result});
        }
        catch(Exception ex)
        {
            Emit(new{type="trace",message=$"TAPI-Watchdog: lineDrop fehlgeschlagen · Call {call} · {ex.Message}",call=call.ToString(),device});
            // A failed drop frees the handle at once only when forced or when the call is already
            // disconnected; otherwise the 12-second check handles it.
            if(force||state==DISCONNECTED)ForceDeallocate(call,reason+": Drop fehlgeschlagen");
        }
    }
    /// <summary>
    /// Frees a call handle without waiting for IDLE and sends a synthetic IDLE call event so
    /// consumers see the call end.
    /// </summary>
    static void ForceDeallocate(uint call,string reason)
    {
        uint device,state;string direction,name;
        lock(gate)
        {
            device=callDevices.GetValueOrDefault(call,0U);
            state=callStates.GetValueOrDefault(call,UNKNOWN);
            direction=callDirections.GetValueOrDefault(call,"Unbekannt");
        }
        CallData ci;
        // Call info is read before deallocation, when the handle can still be queried; any failure
        // leaves just the device.
        try{ci=Call(call,device);}catch{ci=new(){Device=device};}
        try{lineDeallocateCall(call);}catch{}
        lock(gate)
        {
            callDevices.Remove(call);callDirections.Remove(call);callStates.Remove(call);
            callLastEventUtc.Remove(call);callStateSinceUtc.Remove(call);callConnectedSinceUtc.Remove(call);recoveryRequestedUtc.Remove(call);
            name=lineNames.GetValueOrDefault(ci.Device,"TAPI "+ci.Device);
        }
        Emit(new{type="trace",message=$"TAPI-Watchdog: Call-Handle zwangsweise freigegeben · Call {call} · {reason}",call=call.ToString(),device});
        // The line field reports the recorded device, while device reports the one resolved by
        // Call.
        Emit(new{type="call",call=call.ToString(),device=ci.Device,line=device,lineName=name,state=IDLE,stateName=StateName(IDLE),direction,caller=ci.Caller,callerName=ci.CallerName,called=ci.Called,calledName=ci.CalledName,connected=ci.Connected,connectedName=ci.ConnectedName,ownerPrivilege=true});
    }
}
