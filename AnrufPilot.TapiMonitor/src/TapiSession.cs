/*
 * Wraps the Windows TAPI line API from tapi32.dll to list telephony line devices and to watch call
 * activity on chosen lines, turning each native message into a TapiEvent. Initialize registers the
 * application for event-based messages. EnumerateLines then negotiates a version and reads the
 * device capabilities for each device, and shuts down again when it finishes. Start opens the
 * selected lines and runs ReadLoop on a background task, which polls lineGetMessage and passes
 * each message to Handle. Handle works out the device from the instance value, the line-handle map
 * or the call map, reads call details and raises Event through Emit. Shutdown stops the reader,
 * closes the lines and resets the handle so Initialize can run again.
 */
using System.Runtime.InteropServices;

namespace AnrufPilot.TapiMonitor;

internal sealed class TapiSession : IDisposable
{
    /// <summary>
    /// Message codes compared with NativeMessage.Message in Handle and turned into names by
    /// MessageName.
    /// </summary>
    const uint LINE_CALLINFO = 1;
    const uint LINE_CALLSTATE = 2;
    const uint LINE_CLOSE = 3;
    const uint LINE_LINEDEVSTATE = 8;
    const uint LINE_REPLY = 12;
    const uint LINE_CREATE = 19;
    const uint LINE_APPNEWCALL = 23;
    const uint LINE_REMOVE = 25;
    /// <summary>
    /// Privilege bits for lineOpen. MONITOR is requested on every attempt, and OWNER is added only
    /// when Start is called with owner set to true.
    /// </summary>
    const uint MONITOR = 0x2;
    const uint OWNER = 0x4;
    /// <summary>
    /// Media mode bits for lineOpen. The first attempt in Open combines all three.
    /// </summary>
    const uint MEDIA_UNKNOWN = 0x2;
    const uint MEDIA_INTERACTIVEVOICE = 0x4;
    const uint MEDIA_AUTOMATEDVOICE = 0x8;
    /// <summary>
    /// Call state values carried in Param1 of LINE_CALLSTATE. StateName matches exact values, so a
    /// value with several bits set is shown as hex.
    /// </summary>
    const uint IDLE = 0x1;
    const uint OFFERING = 0x2;
    const uint ACCEPTED = 0x4;
    const uint DIALTONE = 0x8;
    const uint DIALING = 0x10;
    const uint RINGBACK = 0x20;
    const uint BUSY = 0x40;
    const uint SPECIALINFO = 0x80;
    const uint CONNECTED = 0x100;
    const uint PROCEEDING = 0x200;
    const uint ONHOLD = 0x400;
    const uint CONFERENCED = 0x800;
    const uint ONHOLDPENDCONF = 0x1000;
    const uint ONHOLDPENDTRANSFER = 0x2000;
    const uint DISCONNECTED = 0x4000;
    const uint UNKNOWN = 0x8000;

    /// <summary>
    /// TAPI application handle. Zero means not initialized: Initialize returns early when it is
    /// nonzero, Shutdown sets it back to zero, and ReadLoop stops when it sees zero.
    /// </summary>
    uint app;
    /// <summary>
    /// Device count returned by lineInitializeEx. It bounds the device ids in EnumerateLines and
    /// Open and checks LineDeviceId in ReadCall.
    /// </summary>
    uint deviceCount;
    CancellationTokenSource? cts;
    Task? reader;
    /// <summary>
    /// Maps each device to its open line handle. Start checks its count to see whether any open
    /// succeeded, and Shutdown closes every handle in it.
    /// </summary>
    readonly Dictionary<uint, uint> openLines = new();
    /// <summary>
    /// Reverse map from line handle to device, used when a message arrives with an instance value
    /// of zero.
    /// </summary>
    readonly Dictionary<uint, uint> lineHandleToDevice = new();
    /// <summary>
    /// Display names, filled only by EnumerateLines. Shutdown does not clear them, so names read
    /// earlier still label events from a later Start.
    /// </summary>
    readonly Dictionary<uint, string> names = new();
    /// <summary>
    /// Maps call handles to devices. Entries are added by LINE_APPNEWCALL, LINE_CALLSTATE and
    /// ReadCall, and removed when a call reaches IDLE.
    /// </summary>
    readonly Dictionary<uint, uint> callToDevice = new();
    /// <summary>
    /// Raised from Emit on the ReadLoop task, not on the thread that called Start.
    /// </summary>
    public event Action<TapiEvent>? Event;
    public event Action<uint, string>? LineOpened;
    public event Action<string>? Diagnostic;

    /// <summary>
    /// Enumeration runs as its own session: it initializes if needed and calls Shutdown in finally.
    /// Calling it while Start is running therefore closes that session's lines and stops its
    /// reader.
    /// </summary>
    public List<LineRow> EnumerateLines()
    {
        Initialize();
        var list = new List<LineRow>();
        try
        {
            for (uint d = 0; d < deviceCount; d++)
            {
                // ext receives the extension id and mem holds LINEDEVCAPS. Both are freed at the
                // end of each iteration, including iterations that end with continue.
                var ext = Marshal.AllocHGlobal(16);
                var mem = Marshal.AllocHGlobal(64 * 1024);
                try
                {
                    // A failed negotiation becomes a table row showing the hex error, and
                    // enumeration moves on to the next device.
                    int hr = lineNegotiateAPIVersion(app, d, NegotiatedLow, NegotiatedHigh, out uint version, ext);
                    if (hr < 0) { list.Add(new LineRow { DeviceId = (int)d, Name = "Nicht verfügbar", Provider = Error(hr), Api = "-" }); continue; }
                    // dwTotalSize, the first DWORD, must hold the buffer size before
                    // lineGetDevCapsW fills the buffer.
                    Marshal.WriteInt32(mem, 64 * 1024);
                    hr = lineGetDevCapsW(app, d, version, 0, mem);
                    if (hr < 0) { list.Add(new LineRow { DeviceId = (int)d, Name = "Nicht verfügbar", Provider = Error(hr), Api = $"0x{version:X8}" }); continue; }
                    // LINEDEVCAPS as used by the Win32 ABI on this platform:
                    // index 3/4 = ProviderInfo string size/offset, 8/9 = LineName size/offset.
                    var provider = ReadDevString(mem, 3, 4);
                    var name = ReadDevString(mem, 8, 9);
                    if (string.IsNullOrWhiteSpace(name)) name = "TAPI-Leitung " + d;
                    names[d] = name;
                    // Api shows the major and minor version: 0x00020000 gives "2.0" and 0x00010004
                    // gives "1.4".
                    list.Add(new LineRow { DeviceId = (int)d, Name = name,
                        Provider = string.IsNullOrWhiteSpace(provider) ? "(Providername nicht geliefert)" : provider,
                        Api = $"{version >> 16}.{version & 0xffff}" });
                }
                catch (Exception ex) { list.Add(new LineRow { DeviceId = (int)d, Name = "Fehler", Provider = ex.Message, Api = "-" }); }
                finally { Marshal.FreeHGlobal(ext); Marshal.FreeHGlobal(mem); }
            }
            return list;
        }
        finally { Shutdown(); }
    }

    /// <summary>
    /// Duplicate device ids are opened once. Failures on single lines are reported through
    /// LineOpened and do not throw; only when no line opened does Start shut down and throw.
    /// </summary>
    public void Start(uint[] devices, bool owner)
    {
        if (devices.Length == 0) throw new InvalidOperationException("Keine Leitung ausgewählt.");
        Initialize();
        foreach (var d in devices.Distinct()) Open(d, owner);
        if (openLines.Count == 0)
        {
            Shutdown();
            throw new InvalidOperationException("Keine der ausgewählten TAPI-Leitungen konnte geöffnet werden. Bitte Öffnungsfehler in der Tabelle prüfen und gegebenenfalls die andere Bitness testen.");
        }
        cts = new CancellationTokenSource();
        // The reader starts only after all the lines are open, so the maps it reads are already
        // filled.
        reader = Task.Run(() => ReadLoop(cts.Token));
        Diagnostic?.Invoke($"TAPI initialisiert · {deviceCount} Gerät(e) · {openLines.Count} Leitung(en) geöffnet · Prozess {(Environment.Is64BitProcess ? "64" : "32")}-Bit · TAPI-Handles 32-Bit · LINEMESSAGE {Marshal.SizeOf<NativeMessage>()} Byte");
    }

    /// <summary>
    /// The USEEVENT option makes TAPI queue messages for lineGetMessage instead of calling a
    /// callback. ver goes in as the highest version and comes back as the negotiated one.
    /// </summary>
    void Initialize()
    {
        if (app != 0) return;
        var ver = NegotiatedHigh;
        var init = new Init { Total = (uint)Marshal.SizeOf<Init>(), Options = LINEINITIALIZEEXOPTION_USEEVENT };
        Check(lineInitializeExW(out app, 0, 0, "FL AnrufPilot TAPI-Rohmonitor", out deviceCount, ref ver, ref init), "lineInitializeEx");
    }

    /// <summary>
    /// Tries up to three opens: all media modes, then interactive voice only, then, if owner was
    /// requested, monitor-only with interactive voice. Any exception is reported through LineOpened
    /// so that Start continues.
    /// </summary>
    void Open(uint device, bool owner)
    {
        if (device >= deviceCount) throw new InvalidOperationException($"Device {device} existiert nicht.");
        var ext = Marshal.AllocHGlobal(16);
        try
        {
            Check(lineNegotiateAPIVersion(app, device, NegotiatedLow, NegotiatedHigh, out uint version, ext), $"lineNegotiateAPIVersion(Device {device})");
            uint privileges = owner ? MONITOR | OWNER : MONITOR;
            uint mediaModes = MEDIA_UNKNOWN | MEDIA_INTERACTIVEVOICE | MEDIA_AUTOMATEDVOICE;
            // The callback instance is device + 1, so an instance of zero in Handle means no
            // device. For example, device 2 is registered as 3.
            int hr = lineOpenW(app, device, out uint line, version, 0, device + 1, privileges, mediaModes, 0);
            if (hr < 0)
            {
                mediaModes = MEDIA_INTERACTIVEVOICE;
                hr = lineOpenW(app, device, out line, version, 0, device + 1, privileges, mediaModes, 0);
            }
            if (hr < 0 && owner)
            {
                privileges = MONITOR;
                hr = lineOpenW(app, device, out line, version, 0, device + 1, privileges, MEDIA_INTERACTIVEVOICE, 0);
            }
            Check(hr, $"lineOpen(Device {device})");
            // The maps are filled only after Check has passed, so a failed open leaves no entries.
            openLines[device] = line;
            lineHandleToDevice[line] = device;
            // The mode reflects the privileges that finally worked, so a fallback to monitor-only
            // is shown as "MONITOR".
            var modus = (privileges & OWNER) != 0 ? "MONITOR + OWNER" : "MONITOR";
            LineOpened?.Invoke(device, $"OK · {modus} · API {version >> 16}.{version & 0xffff}");
        }
        catch (Exception ex) { LineOpened?.Invoke(device, "FEHLER · " + ex.Message); }
        finally { Marshal.FreeHGlobal(ext); }
    }

    /// <summary>
    /// The 500 ms timeout lets the loop see cancellation, or app becoming zero, at least twice a
    /// second. Any negative return, including a timeout, just loops again.
    /// </summary>
    void ReadLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && app != 0)
        {
            if (lineGetMessage(app, out var msg, 500) < 0) continue;
            try { Handle(msg); }
            catch (Exception ex) { Diagnostic?.Invoke("Event-Auswertung: " + ex.Message); }
        }
    }

    void Handle(NativeMessage m)
    {
        // TAPI gibt den mit lineOpen registrierten Instance ZURÜCK. Beim Öffnen wird
        // Device + 1 als Line-Instance übergeben. Daher hier
        // wieder auf den 0-basierten Device-Index normalisieren.
        uint instanceDevice = m.Instance > 0
            ? unchecked((uint)m.Instance - 1)
            : uint.MaxValue;
        // For LINE_APPNEWCALL, hDevice is the line handle, Param1 the address id, Param2 the new
        // call handle and Param3 the privilege. The device comes from the instance, otherwise from
        // the line map, and may stay uint.MaxValue.
        if (m.Message == LINE_APPNEWCALL)
        {
            var lineHandle = m.Device;
            var call = (uint)m.Param2;   // 32-Bit-Cast ist auf x86 und x64 korrekt: param2 als HCALL.
            var device = instanceDevice != uint.MaxValue
                ? instanceDevice
                : lineHandleToDevice.GetValueOrDefault(lineHandle, uint.MaxValue);
            // A zero call handle or an unresolved device is not stored in the call map.
            if (call != 0 && device != uint.MaxValue) callToDevice[call] = device;
            var info = ReadCall(call, device);
            Emit(device, "LINE_APPNEWCALL", "NEUER RUF", info,
                $"hLine=0x{lineHandle:X} · hCall=0x{call:X} · AddressId={(uint)m.Param1} · Privilege=0x{(ulong)m.Param3:X}");
            return;
        }
        // For LINE_CALLSTATE, hDevice is the call handle. The call map is tried first, then the
        // instance; if both fail the device becomes 0 and is stored.
        if (m.Message == LINE_CALLSTATE)
        {
            var call = m.Device;
            var device = callToDevice.GetValueOrDefault(call, instanceDevice);
            if (device == uint.MaxValue) device = 0;
            callToDevice[call] = device;
            var state = (uint)m.Param1;
            var info = ReadCall(call, device);
            Emit(device, "LINE_CALLSTATE", StateName(state), info,
                $"hCall=0x{call:X} · Param2=0x{(ulong)m.Param2:X} · Privilege=0x{(ulong)m.Param3:X}");
            // On IDLE the call details have already been read and emitted above. Only then are the
            // mapping and the call handle released.
            if (state == IDLE)
            {
                callToDevice.Remove(call);
                try { lineDeallocateCall(call); } catch { }
            }
            return;
        }
        // This branch does not store the device itself, but a successful ReadCall does.
        if (m.Message == LINE_CALLINFO)
        {
            var call = m.Device;
            var device = callToDevice.GetValueOrDefault(call, instanceDevice);
            if (device == uint.MaxValue) device = 0;
            var info = ReadCall(call, device);
            Emit(device, "LINE_CALLINFO", "Info geändert", info, $"hCall=0x{call:X} · InfoMask=0x{(ulong)m.Param1:X}");
            return;
        }
        if (m.Message == LINE_LINEDEVSTATE)
        {
            // hDevice hier ist das Leitungshandle. Nicht als Call lesen.
            var lineHandle = m.Device;
            var device = instanceDevice != uint.MaxValue
                ? instanceDevice
                : lineHandleToDevice.GetValueOrDefault(lineHandle, uint.MaxValue);
            // A line message that cannot be resolved is attributed to device 0.
            if (device == uint.MaxValue) device = 0;
            Emit(device, "LINE_LINEDEVSTATE", LineStateName((uint)m.Param1), default,
                $"hLine=0x{lineHandle:X} · Param1=0x{(ulong)m.Param1:X} · Param2=0x{(ulong)m.Param2:X} · Param3=0x{(ulong)m.Param3:X}");
            return;
        }
        // These messages carry no call handle, so they are emitted with an empty state and an
        // empty snapshot.
        if (m.Message == LINE_CLOSE || m.Message == LINE_REPLY || m.Message == LINE_CREATE || m.Message == LINE_REMOVE)
        {
            var device = instanceDevice != uint.MaxValue ? instanceDevice : 0;
            Emit(device, MessageName(m.Message), "", default, $"hDevice=0x{m.Device:X} · P1=0x{(ulong)m.Param1:X} · P2=0x{(ulong)m.Param2:X} · P3=0x{(ulong)m.Param3:X}");
            return;
        }
        {
            // Any other message is emitted the same way: code 9 becomes LINE_MONITORDIGITS and an
            // unlisted code such as 30 becomes MESSAGE_30.
            var device = instanceDevice != uint.MaxValue ? instanceDevice : 0;
            Emit(device, MessageName(m.Message), "", default,
                $"hDevice=0x{m.Device:X} · P1=0x{(ulong)m.Param1:X} · P2=0x{(ulong)m.Param2:X} · P3=0x{(ulong)m.Param3:X}");
        }
    }

    /// <summary>
    /// Emit labels the event with the stored name or "TAPI n" and prefers the redirecting number
    /// over the redirection number. For an empty snapshot Error is null, so Extra appends
    /// Origin=0x0 · Reason=0x0 · Trunk=0.
    /// </summary>
    void Emit(uint device, string message, string state, CallSnapshot info, string details)
    {
        var name = names.GetValueOrDefault(device, "TAPI " + device);
        Event?.Invoke(new TapiEvent(
            DateTime.Now, device, name, message, state,
            info.Caller ?? "", info.Called ?? "", First(info.Redirecting ?? "", info.Redirection ?? ""),
            details + Extra(info)));
    }
    /// <summary>
    /// With no error, this appends origin, reason and trunk; otherwise it appends only the hex code
    /// from lineGetCallInfoW.
    /// </summary>
    static string Extra(CallSnapshot i)
        => string.IsNullOrEmpty(i.Error)
            ? $" · Origin=0x{i.Origin:X} · Reason=0x{i.Reason:X} · Trunk={i.Trunk}"
            : " · lineGetCallInfo=" + i.Error;
    /// <summary>
    /// A value that is only whitespace counts as empty, so b is used instead.
    /// </summary>
    static string First(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;

    /// <summary>
    /// Returns an empty snapshot for a zero call handle. Each read uses a new 64 KiB buffer. On
    /// failure it returns the fallback device with the hex error; on success it also stores the
    /// device in the call map.
    /// </summary>
    CallSnapshot ReadCall(uint call, uint fallbackDevice)
    {
        if (call == 0) return default;
        // 64 KiB ist bewusst und reicht für Caller/Called/Connected/Redirection.
        var info = Marshal.AllocHGlobal(64 * 1024);
        try
        {
            Marshal.WriteInt32(info, 64 * 1024);
            int hr = lineGetCallInfoW(call, info);
            if (hr < 0) return new CallSnapshot { Device = fallbackDevice, Error = Error(hr) };
            // Only the fixed prefix is marshalled; the strings are read by offset from the same
            // buffer before it is freed.
            var p = Marshal.PtrToStructure<CallInfoPrefix>(info);
            // An out-of-range LineDeviceId falls back to the caller's device, which for
            // LINE_APPNEWCALL can be uint.MaxValue.
            var device = p.LineDeviceId < deviceCount ? p.LineDeviceId : fallbackDevice;
            callToDevice[call] = device;
            return new CallSnapshot {
                Device = device,
                Caller = ReadVar(info, p.CallerIdOffset, p.CallerIdSize),
                Called = ReadVar(info, p.CalledIdOffset, p.CalledIdSize),
                Connected = ReadVar(info, p.ConnectedIdOffset, p.ConnectedIdSize),
                Redirection = ReadVar(info, p.RedirectionIdOffset, p.RedirectionIdSize),
                Redirecting = ReadVar(info, p.RedirectingIdOffset, p.RedirectingIdSize),
                Origin = p.Origin, Reason = p.Reason, Trunk = p.Trunk
            };
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    string ReadDevString(IntPtr mem, int sizeIndex, int offsetIndex)
    {
        // Fields are DWORDs, so index × 4 is the byte offset: index 8 is at byte 32. Byte 40,
        // index 10, is dwStringFormat.
        int size = Marshal.ReadInt32(mem, sizeIndex * 4);
        int offset = Marshal.ReadInt32(mem, offsetIndex * 4);
        int strFormat = Marshal.ReadInt32(mem, 40);
        return ReadString(mem, offset, size, strFormat == STRINGFORMAT_UNICODE);
    }
    // Variable-Werte in LINECALLINFO sind innerhalb der Struktur referenziert.
    static string ReadVar(IntPtr mem, uint offset, uint size)
        => ReadString(mem, (int)offset, (int)size, true); // Windows: lineGetCallInfoW ist konsequent Unicode.

    /// <summary>
    /// Returns "" for a non-positive size or offset, or for a range past the 64 KiB buffer. A
    /// Unicode size of 22 bytes reads 11 characters, and the trailing NUL is then trimmed.
    /// </summary>
    static string ReadString(IntPtr mem, int offset, int size, bool unicode)
    {
        if (size <= 0 || offset <= 0 || offset + size > 64*1024) return "";
        string s = unicode ? Marshal.PtrToStringUni(mem + offset, Math.Max(0, size / 2)) : Marshal.PtrToStringAnsi(mem + offset, size);
        return (s ?? "").TrimEnd('\0');
    }

    /// <summary>
    /// The negative return is shown as unsigned hex: -1 becomes 0xFFFFFFFF.
    /// </summary>
    static string Error(int rc) => $"0x{unchecked((uint)rc):X8}";
    /// <summary>
    /// TAPI reports errors as negative values, so only values below zero throw.
    /// </summary>
    static void Check(int rc, string op) { if (rc < 0) throw new InvalidOperationException(op + ": TAPI-Fehler " + Error(rc)); }

    static string MessageName(uint x) => x switch {
        0 => "LINE_ADDRESSSTATE", LINE_CALLINFO => "LINE_CALLINFO", LINE_CALLSTATE => "LINE_CALLSTATE", LINE_CLOSE => "LINE_CLOSE",
        4 => "LINE_DEVSPECIFIC", 5 => "LINE_DEVSPECIFICFEATURE", 6 => "LINE_GATHERDIGITS", 7 => "LINE_GENERATE",
        LINE_LINEDEVSTATE => "LINE_LINEDEVSTATE", 9 => "LINE_MONITORDIGITS", 10 => "LINE_MONITORMEDIA", 11 => "LINE_MONITORTONE",
        LINE_REPLY => "LINE_REPLY", 13 => "LINE_REQUEST", LINE_CREATE => "LINE_CREATE", 21 => "LINE_AGENTSPECIFIC", 22 => "LINE_AGENTSTATUS",
        LINE_APPNEWCALL => "LINE_APPNEWCALL", 24 => "LINE_PROXYREQUEST", LINE_REMOVE => "LINE_REMOVE", _ => $"MESSAGE_{x}"
    };
    static string StateName(uint x) => x switch {
        IDLE => "IDLE/Beendet", OFFERING => "OFFERING/Klingelt", ACCEPTED => "ACCEPTED/Angenommen", DIALTONE => "DIALTONE",
        DIALING => "DIALING/Wählt", RINGBACK => "RINGBACK/Freizeichen", BUSY => "BUSY/Besetzt", SPECIALINFO => "SPECIALINFO",
        CONNECTED => "CONNECTED/Verbunden", PROCEEDING => "PROCEEDING", ONHOLD => "ONHOLD", CONFERENCED => "CONFERENCED",
        ONHOLDPENDCONF => "ONHOLDPENDCONF", ONHOLDPENDTRANSFER => "ONHOLDPENDTRANSFER", DISCONNECTED => "DISCONNECTED/Getrennt",
        UNKNOWN => "UNKNOWN", _ => $"0x{x:X}"
    };
    /// <summary>
    /// Values are matched exactly, so combined bits such as 0x3 are shown as "0x3".
    /// </summary>
    static string LineStateName(uint x) => x switch {
        0x1 => "OTHER", 0x2 => "RINGING", 0x4 => "CONNECTED", 0x8 => "DISCONNECTED", 0x10 => "MSGWAITON", 0x20 => "MSGWAITOFF",
        0x40 => "INSERVICE", 0x80 => "OUTOFSERVICE", 0x100 => "MAINTENANCE", 0x200 => "OPEN", 0x400 => "CLOSE",
        0x800 => "NUMCALLS", 0x1000 => "NUMCOMPLETIONS", 0x2000 => "TERMINALS", 0x4000 => "ROAMMODE", 0x8000 => "BATTERY",
        0x10000 => "SIGNAL", 0x20000 => "DEVSPECIFIC", 0x40000 => "REINIT", 0x80000 => "LOCK", 0x100000 => "CAPSCHANGE",
        0x200000 => "CONFIGCHANGE", 0x400000 => "TRANSLATECHANGE", 0x800000 => "COMPLCANCEL", 0x1000000 => "REMOVED",
        _ => $"0x{x:X}"
    };

    /// <summary>
    /// Stops the reader, waiting up to 1.2 s, before closing lines and calling lineShutdown.
    /// Exceptions are swallowed and fields are reset, so repeated calls are harmless.
    /// </summary>
    void Shutdown()
    {
        cts?.Cancel();
        try { reader?.Wait(1200); } catch { }
        reader = null; cts?.Dispose(); cts = null;
        foreach (var line in openLines.Values.ToArray()) { try { lineClose(line); } catch { } }
        openLines.Clear(); lineHandleToDevice.Clear(); callToDevice.Clear();
        if (app != 0) { try { lineShutdown(app); } catch { } app = 0; }
        deviceCount = 0;
    }
    public void Dispose() => Shutdown();

    /// <summary>
    /// Mirrors LINEINITIALIZEEXPARAMS. Total is set to the marshalled size, and Event and
    /// CompletionKey are not read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Init { public uint Total, Needed, Used, Options; public IntPtr Event; public nuint CompletionKey; }
    /// <summary>
    /// Mirrors LINEMESSAGE: hDevice and the message code are 32-bit, while the instance and
    /// parameters are pointer-sized. The size is 24 bytes in a 32-bit process and 40 bytes in a
    /// 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct NativeMessage { public uint Device, Message; public nuint Instance, Param1, Param2, Param3; }
    /// <summary>
    /// Embedded in CallInfoPrefix so that the fields after it keep their native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct DialParams { public uint DialPause, DialSpeed, DigitDuration, WaitForDialtone; }
    [StructLayout(LayoutKind.Sequential)]
    struct CallInfoPrefix
    {
        /// <summary>
        /// The fields follow the LINECALLINFO order up to the redirecting id. Their offsets count
        /// from the start of the buffer, which ReadVar relies on.
        /// </summary>
        public uint Total, Needed, Used, Line, LineDeviceId, AddressId, Bearer, Rate, Media, AppSpecific, CallId, RelatedId, ParamFlags, States;
        public uint MonitorDigits, MonitorMedia; public DialParams Dial; public uint Origin, Reason, Completion, Owners, Monitors, Country, Trunk;
        public uint CallerFlags, CallerIdSize, CallerIdOffset, CallerIdNameSize, CallerIdNameOffset;
        public uint CalledFlags, CalledIdSize, CalledIdOffset, CalledIdNameSize, CalledIdNameOffset;
        public uint ConnectedFlags, ConnectedIdSize, ConnectedIdOffset, ConnectedIdNameSize, ConnectedIdNameOffset;
        public uint RedirectionFlags, RedirectionIdSize, RedirectionIdOffset, RedirectionIdNameSize, RedirectionIdNameOffset;
        public uint RedirectingFlags, RedirectingIdSize, RedirectingIdOffset, RedirectingIdNameSize, RedirectingIdNameOffset;
    }

    /// <summary>
    /// In the default value every string is null; Emit turns these into "".
    /// </summary>
    struct CallSnapshot
    {
        public uint Device, Origin, Reason, Trunk;
        public string? Caller, Called, Connected, Redirection, Redirecting, Error;
    }
    #region TAPI P/Invoke
    /// <summary>
    /// Accepts TAPI versions 1.4 through 2.0; Initialize asks for the highest.
    /// </summary>
    const uint NegotiatedLow = 0x00010004, NegotiatedHigh = 0x00020000;
    const uint STRINGFORMAT_UNICODE = 3;
    const uint LINEINITIALIZEEXOPTION_USEEVENT = 0x00000002;

    [DllImport("tapi32.dll", EntryPoint = "lineInitializeExW", CharSet = CharSet.Unicode)]
    static extern int lineInitializeExW(out uint app, nint instance, nint callback, string name,
        out uint devices, ref uint version, ref Init p);
    [DllImport("tapi32.dll", EntryPoint = "lineNegotiateAPIVersion")]
    static extern int lineNegotiateAPIVersion(uint app, uint device, uint low, uint high, out uint version, IntPtr ext);
    [DllImport("tapi32.dll", EntryPoint = "lineGetDevCapsW")]
    static extern int lineGetDevCapsW(uint app, uint device, uint version, uint ext, IntPtr caps);
    [DllImport("tapi32.dll", EntryPoint = "lineOpenW")]
    static extern int lineOpenW(uint app, uint device, out uint line, uint version, uint ext, nuint callback,
        uint privileges, uint media, nint parameters);
    /// <summary>
    /// Waits up to timeout milliseconds for the next queued message of the application.
    /// </summary>
    [DllImport("tapi32.dll", EntryPoint = "lineGetMessage")]
    static extern int lineGetMessage(uint app, out NativeMessage message, uint timeout);
    [DllImport("tapi32.dll", EntryPoint = "lineGetCallInfoW")]
    static extern int lineGetCallInfoW(uint call, IntPtr info);
    [DllImport("tapi32.dll", EntryPoint = "lineDeallocateCall")]
    static extern int lineDeallocateCall(uint call);
    [DllImport("tapi32.dll", EntryPoint = "lineClose")]
    static extern int lineClose(uint line);
    [DllImport("tapi32.dll", EntryPoint = "lineShutdown")]
    static extern int lineShutdown(uint app);
    #endregion
}
