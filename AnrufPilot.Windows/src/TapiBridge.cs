/*
 * Drives an external TAPI helper executable of the chosen bitness over redirected standard
 * streams. Commands go out as one JSON object per line, and each JSON line coming back is
 * dispatched by its type field to a pending task or an event. ListAsync and StartAsync start the
 * helper on demand and wait for the matching reply with a timeout, while the other commands need
 * it already running. TapiAutoDiscovery tries each candidate bitness with a throwaway bridge and
 * keeps the first that reports lines.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// Bitness is the bridge's label string, copied into each device so the caller can tell which
/// helper found it.
/// </summary>
internal sealed record TapiDevice(int DeviceId, string Name, string Bitness);

/// <summary>
/// bits32 chooses both the helper folder and the Bitness label, and it is fixed for the bridge's
/// lifetime.
/// </summary>
internal sealed class TapiBridge(bool bits32) : IDisposable
{
    private readonly object gate = new();
    private Process? process;
    /// <summary>
    /// Pending reply for a list request, completed by a devices line and replaced on each
    /// ListAsync.
    /// </summary>
    private TaskCompletionSource<List<TapiDevice>>? listing;
    /// <summary>
    /// Pending reply for StartAsync: a monitoring line completes it, an error line faults it, and
    /// it is cleared when StartAsync ends, so later errors are only logged.
    /// </summary>
    private TaskCompletionSource<bool>? monitoring;
    /// <summary>
    /// Call receives raw call events and Operation receives replies whose type ends in _success or
    /// _error; both are raised on the output-reader thread.
    /// </summary>
    public event Action<JsonElement>? Call, Operation;
    public event Action<string>? Log, Status;

    public string Bitness => bits32 ? "32-Bit" : "64-Bit";
    /// <summary>
    /// The helper's own process is alive (under Mono its process name is "mono", so a search by name misses it).
    /// </summary>
    public bool Running { get { lock (gate) return process is { HasExited: false }; } }
    private string ExePath => Path.Combine(AppContext.BaseDirectory, bits32 ? "Tapi32" : "Tapi64", "SelriRen.Tapi.exe");

    /// <summary>
    /// A live helper is reused, while an exited one is disposed and replaced. Throws before
    /// starting anything when the executable is missing from the Tapi32 or Tapi64 folder beside the
    /// application.
    /// </summary>
    private void EnsureStarted()
    {
        if (process is not null && !process.HasExited) return;
        if (!File.Exists(ExePath)) throw new InvalidOperationException("TAPI-Hilfsprogramm fehlt: " + ExePath);
        process?.Dispose();
        process = new Process { StartInfo = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        }};
        process.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of the output stream once the helper exits.
            if (e.Data is null) return;
            try
            {
                using var document = JsonDocument.Parse(e.Data);
                // Clone detaches the root from the document, which is disposed when this handler
                // returns while Call and Operation subscribers still hold the element.
                var root = document.RootElement.Clone();
                var type = root.GetProperty("type").GetString();
                // Items carrying an error property are skipped, so a listing of only failing lines
                // completes with zero devices.
                if (type == "devices")
                    listing?.TrySetResult(root.GetProperty("items").EnumerateArray().Where(x => !x.TryGetProperty("error", out JsonElement _)).Select(x => new TapiDevice(x.GetProperty("id").GetInt32(), x.GetProperty("name").GetString() ?? "", Bitness)).ToList());
                else if (type == "call")
                    Call?.Invoke(root);
                else if (type == "monitoring")
                    monitoring?.TrySetResult(true);
                else if (type == "line_opened")
                    Log?.Invoke($"TAPI-Leitung {root.GetProperty("device").GetInt32()} · {root.GetProperty("name").GetString()} geöffnet ({(root.TryGetProperty("redirect", out var control) && control.GetBoolean() ? "Monitor + Steuerung" : "Monitor")}). Eingehende Rufe werden auch bei parallel laufender CTI-Software überwacht.");
                else if (type == "trace")
                    Log?.Invoke("TAPI-Diagnose: " + (root.TryGetProperty("message", out var message) ? message.GetString() ?? "Ereignis" : "Ereignis") + (root.TryGetProperty("device", out var callbackDevice) ? " · Device " + callbackDevice.GetUInt32() : ""));
                else if (type == "error")
                {
                    var message = root.GetProperty("message").GetString() ?? "TAPI-Fehler";
                    // Fails a pending StartAsync so it throws this message instead of waiting out
                    // its timeout; with nothing pending the error is only logged.
                    monitoring?.TrySetException(new InvalidOperationException(message));
                    Log?.Invoke(message);
                }
                else if (type?.EndsWith("_success", StringComparison.Ordinal) == true || type?.EndsWith("_error", StringComparison.Ordinal) == true)
                    Operation?.Invoke(root);
                else Status?.Invoke("TAPI: " + type);
            }
            catch (Exception ex) { Log?.Invoke(ex.Message); }
        };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log?.Invoke(e.Data); };
        process.Start();
        // Asynchronous reading can begin only after Start, and both handlers are attached
        // beforehand.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public async Task<List<TapiDevice>> ListAsync(TimeSpan timeout)
    {
        EnsureStarted();
        // Created before the list command is sent, so a fast reply finds it;
        // RunContinuationsAsynchronously keeps the awaiting code off the reader thread that
        // completes it.
        listing = new TaskCompletionSource<List<TapiDevice>>(TaskCreationOptions.RunContinuationsAsynchronously);
        Send(new { command = "list" });
        using var cancellation = new CancellationTokenSource(timeout);
        // The finally block stops the helper whether the list arrived, timed out or failed, so a
        // bridge used for listing cannot keep monitoring afterwards.
        try { return await listing.Task.WaitAsync(cancellation.Token); }
        finally { Dispose(); }
    }

    public async Task StartAsync(IEnumerable<int> devices)
    {
        EnsureStarted();
        monitoring = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Lines are opened for monitoring only, with owner false.
        Send(new { command = "monitor_many", devices = devices.Select(x => new { device = x, owner = false }).ToArray() });
        // Allows eight seconds for the requested lines to open; on timeout the caller gets an
        // InvalidOperationException but the helper keeps running.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try { await monitoring.Task.WaitAsync(cancellation.Token); }
        catch (OperationCanceledException) { throw new InvalidOperationException("TAPI-Leitungen konnten nicht innerhalb von 8 Sekunden geöffnet werden."); }
        finally { monitoring = null; }
    }
    /// <summary>
    /// These commands do not start the helper; Send throws if it is not running.
    /// </summary>
    public void Redirect(string call, string destination) => Send(new { command = "redirect", call, destination });
    public void Dial(int device, string destination) => Send(new { command = "dial", device, destination });
    public void Answer(string call) => Send(new { command = "answer", call });
    public void Drop(string call) => Send(new { command = "drop", call });
    /// <summary>
    /// The watchdog is enabled only when both flags are set. Limits are clamped before sending, for
    /// example StaleRingingSeconds 10 becomes 30 and 5000 becomes 1800, while connectedMinutes may
    /// be 0.
    /// </summary>
    public void ConfigureWatchdog(CtiMaintenanceSettings cfg) => Send(new { command = "watchdog", enabled = cfg.WatchdogEnabled && cfg.AutoReleaseStaleTapiCalls, ringingSeconds = Math.Clamp(cfg.StaleRingingSeconds, 30, 1800), setupSeconds = Math.Clamp(cfg.StaleSetupSeconds, 30, 1800), disconnectedSeconds = Math.Clamp(cfg.StaleDisconnectedSeconds, 5, 300), connectedMinutes = Math.Clamp(cfg.MaxConnectedMinutes, 0, 1440) });
    public void ReleaseAllTrackedCalls() => Send(new { command = "release_all" });

    /// <summary>
    /// Each command is written as one JSON line under the lock and flushed at once so the helper
    /// reads it immediately.
    /// </summary>
    private void Send(object value)
    {
        lock (gate)
        {
            if (process is null || process.HasExited) throw new InvalidOperationException("TAPI-Hilfsprozess läuft nicht.");
            process.StandardInput.WriteLine(JsonSerializer.Serialize(value));
            process.StandardInput.Flush();
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (process is null) return;
            // Asks the helper to stop, waits 1.5 seconds and then kills it, ignoring any error
            // during shutdown.
            try { if (!process.HasExited) { process.StandardInput.WriteLine("{\"command\":\"stop\"}"); process.StandardInput.Flush(); if (!process.WaitForExit(1500)) process.Kill(); } }
            catch { }
            process.Dispose();
            // With process null, a later ListAsync or StartAsync starts a fresh helper.
            process = null;
        }
    }
}

internal static class TapiAutoDiscovery
{
    /// <summary>
    /// A mode of 32-Bit or 64-Bit, in any case, tests only that bitness; any other value tests
    /// 64-bit first on a 64-bit OS, then 32-bit.
    /// </summary>
    public static async Task<(bool Bits32, List<TapiDevice> Devices, string Message)> FindAsync(string mode)
    {
        var candidates = new List<bool>();
        if (mode.Equals("32-Bit", StringComparison.OrdinalIgnoreCase)) candidates.Add(true);
        else if (mode.Equals("64-Bit", StringComparison.OrdinalIgnoreCase)) candidates.Add(false);
        else { if (Environment.Is64BitOperatingSystem) candidates.Add(false); candidates.Add(true); }
        // First successful but empty listing, kept as the fallback result.
        List<TapiDevice>? empty = null;
        var errors = new List<string>();
        foreach (var bits in candidates.Distinct())
        {
            try
            {
                using var bridge = new TapiBridge(bits);
                var devices = await bridge.ListAsync(TimeSpan.FromSeconds(8));
                if (devices.Count > 0) return (bits, devices, $"{devices.Count} Leitung(en) über {(bits ? "32-Bit" : "64-Bit")}-TAPI gefunden.");
                empty ??= devices;
            }
            catch (Exception ex) when (candidates.Count > 1)
            {
                // With several candidates a failure is collected and the next bitness is tried;
                // with a single candidate the failure is rethrown at once below.
                errors.Add((bits ? "32-Bit" : "64-Bit") + "-TAPI konnte nicht geprüft werden: " + ex.Message);
            }
            catch (Exception ex) { throw new InvalidOperationException((bits ? "32-Bit" : "64-Bit") + "-TAPI konnte nicht geprüft werden: " + ex.Message); }
        }
        // When every bitness failed, their errors are reported; when nothing is found, the OS-native bitness with an empty list.
        if (empty is null && errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
        // Example: on a 64-bit OS where 64-bit fails and 32-bit lists no lines, the result carries
        // Bits32 false with the empty list.
        return (!Environment.Is64BitOperatingSystem, empty ?? new(), "Keine Windows-TAPI-Leitung gefunden. Bei Auerswald den LAN-TAPI-Treiber nur auf diesem Hauptrechner installieren und konfigurieren.");
    }
}
