/*
 * Runs periodic CTI maintenance and the manual repair actions for the CTI server and its TAPI
 * monitoring. Each maintenance pass first ends overdue virtual test calls, then runs up to three
 * checks, each on its own schedule: TAPI helper health, client transport health, and a scheduled
 * restart at a set local minute. The timestamps lastCtiHealthCheckUtc, lastCtiTransportCheckUtc,
 * lastCtiRecoveryUtc and lastCtiScheduledRun are kept between passes and gate each check. A
 * scheduled or manual restart either restarts TAPI monitoring through RestartCtiTapiAsync or
 * relaunches the whole program through RestartWholeApplication.
 */
using AnrufPilot.Core;
using System.Diagnostics;

namespace AnrufPilot.Windows;

/// <summary>
/// Geplante CTI-/TAPI-Wartung sowie Prüfung und Reparatur der CTI-Transportverbindungen.
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>
    /// The busy flag makes a second call return at once while an earlier pass is still suspended at
    /// an await, so checks and restarts never overlap.
    /// </summary>
    private async Task EvaluateCtiMaintenanceAsync()
    {
        if (ctiMaintenanceBusy || shutdown.IsCancellationRequested) return;
        ctiMaintenanceBusy = true;
        try
        {
            var cfg = edit.CtiMaintenance;
            var nowUtc = DateTimeOffset.UtcNow;
            ExpireVirtualCtiCalls(nowUtc);

            // The health interval is clamped to 15–300 s, so a configured 5 becomes 15. The
            // timestamp is set before recovery starts, so a slow recovery does not trigger another
            // check.
            if (cfg.WatchdogEnabled && integratedCtiServer != null && nowUtc - lastCtiHealthCheckUtc >= TimeSpan.FromSeconds(Math.Clamp(cfg.HealthIntervalSeconds, 15, 300)))
            {
                lastCtiHealthCheckUtc = nowUtc;
                // TAPI is only watched when at least one enabled line has source TAPI (any casing)
                // and a device ID of 0 or more.
                var tapiNeeded = edit.CtiServer.Lines.Any(x => x.Enabled && x.Source.Equals("TAPI", StringComparison.OrdinalIgnoreCase) && x.DeviceId >= 0);
                if (tapiNeeded)
                {
                    // Recovery runs when no helper object exists, or when it reports not running
                    // and no helper process is found. Both cases go through the cooldown in
                    // TryRecoverCtiTapiAsync.
                    if (integratedCtiTapi == null) await TryRecoverCtiTapiAsync("TAPI-Hilfsprozess läuft nicht");
                    else if (!integratedCtiTapi.Running && !IsTapiHelperProcessRunning()) await TryRecoverCtiTapiAsync("SelriRen.Tapi-Hilfsprozess ist nicht mehr vorhanden");
                }
            }

            // The transport check runs on a fixed 15 s interval, independent of
            // HealthIntervalSeconds.
            if (cfg.TransportWatchdogEnabled && integratedCtiServer != null && nowUtc - lastCtiTransportCheckUtc >= TimeSpan.FromSeconds(15))
            {
                lastCtiTransportCheckUtc = nowUtc;
                var repaired = await integratedCtiServer.CheckAndRepairClientTransportsAsync(cfg.TransportCallAckTimeoutSeconds, cfg.TransportStaleSeconds, shutdown.Token);
                if (repaired.Count > 0) CtiLog("CTI-Transport automatisch repariert · Neuverbindung angefordert für: " + string.Join(", ", repaired));
            }

            if (cfg.ScheduledRestartEnabled && integratedCtiServer != null)
            {
                var local = Rules.Local(nowUtc, edit.TimeZone);
                if (IsCtiMaintenanceDay(local, cfg.ScheduledRestartDays) && TimeOnly.TryParseExact(cfg.ScheduledRestartTime, "HH:mm", out var due))
                {
                    var current = TimeOnly.FromDateTime(local);
                    // Only the exact hour and minute match, and the stored date blocks a second
                    // run that day. With a due time of 03:30, passes at 03:30:05 and 03:30:40
                    // restart only once.
                    if (current.Hour == due.Hour && current.Minute == due.Minute && lastCtiScheduledRun.Date != local.Date)
                    {
                        lastCtiScheduledRun = local.Date;
                        if (cfg.ScheduledRestartMode.Equals("Gesamtprogramm", StringComparison.OrdinalIgnoreCase))
                        {
                            // Resetting to MinValue lets a later pass within the same minute try
                            // again. Once that minute has passed, the day's restart is dropped.
                            // The check is made here so the restart is logged and deferred,
                            // instead of RestartWholeApplication throwing.
                            if (cfg.SkipFullRestartDuringCalls && phones.ActiveCalls > 0) { CtiLog("Geplanter Gesamtneustart verschoben: es läuft noch mindestens ein KI/SIP-Gespräch."); lastCtiScheduledRun = DateTime.MinValue; return; }
                            RestartWholeApplication("Zeitplan " + cfg.ScheduledRestartTime);
                            return;
                        }
                        // Any mode other than "Gesamtprogramm" restarts only the TAPI monitoring.
                        await RestartCtiTapiAsync("Zeitplan " + cfg.ScheduledRestartTime);
                    }
                }
            }
        }
        catch (Exception ex) { CtiLog("CTI-Wartung: " + ex.Message); }
        finally { ctiMaintenanceBusy = false; }
    }

    /// <summary>
    /// Errors are logged rather than thrown, so ApplyLiveCtiSettings continues with the device
    /// update.
    /// </summary>
    private void TryApplyTapiWatchdogSettings()
    {
        try { integratedCtiTapi?.ConfigureWatchdog(edit.CtiMaintenance); }
        catch (Exception ex) { CtiLog("TAPI-Watchdog konnte nicht aktualisiert werden: " + ex.Message); }
    }

    private void ExpireVirtualCtiCalls(DateTimeOffset nowUtc)
    {
        if (integratedCtiServer == null || virtualCtiCalls.Count == 0) return;
        // The auto-end timeout is clamped to 10–600 s.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(edit.CtiMaintenance.VirtualTestAutoEndSeconds, 10, 600));
        // The array snapshot is needed because entries are removed from the dictionary inside the
        // loop.
        foreach (var old in virtualCtiCalls.Values.Where(x => nowUtc - x.Time.ToUniversalTime() >= timeout).ToArray())
        {
            // The ended copy is sent to the clients, and sent is the client count shown in the
            // log. The same end is passed to phones so both views agree.
            var ended = old with { State = "Beendet", Time = DateTimeOffset.Now };
            var sent = integratedCtiServer.PublishCall(ended);
            phones.ObserveExternal(new CallSignal("CTI-Test", "cti-test-" + old.DeviceId, old.LineName, old.CallId, "Eingehend", "Beendet", old.Caller, old.Called, ended.Time));
            virtualCtiCalls.Remove(old.CallId);
            CtiLog($"VIRTUELLER TESTANRUF automatisch beendet · {old.CallId} · Timeout {timeout.TotalSeconds:0}s · an {sent} Client(s)");
        }
    }

    /// <summary>
    /// Manual counterpart of the automatic transport check, using the same ack and stale settings.
    /// It throws when the server is not running and reports the result in both the log and the
    /// status bar.
    /// </summary>
    private async Task CheckAndRepairCtiTransportAsync()
    {
        if (integratedCtiServer == null) throw new InvalidOperationException("CTI-Zentrale ist nicht gestartet.");
        var repaired = await integratedCtiServer.CheckAndRepairClientTransportsAsync(edit.CtiMaintenance.TransportCallAckTimeoutSeconds, edit.CtiMaintenance.TransportStaleSeconds, shutdown.Token);
        CtiLog(repaired.Count == 0 ? "CTI-Transportprüfung: alle verbundenen Clients antworten sauber." : "CTI-Transportprüfung: Neuverbindung angefordert für " + string.Join(", ", repaired));
        status.Text = repaired.Count == 0 ? "CTI-Verbindungen sind gesund." : $"{repaired.Count} CTI-Verbindung(en) werden automatisch neu aufgebaut.";
    }

    /// <summary>
    /// Throws when the server is not running. Declining the confirmation returns without
    /// disconnecting anyone.
    /// </summary>
    private void ForceReconnectAllCtiClients()
    {
        if (integratedCtiServer == null) throw new InvalidOperationException("CTI-Zentrale ist nicht gestartet.");
        if (MessageBox.Show(this, "Alle aktuell verbundenen CTI-Clients werden kurz getrennt. Clients mit aktivierter Option 'Automatisch verbinden' melden sich selbständig wieder an. Noch aktive Anrufe werden nach der Neuanmeldung erneut zugestellt.\n\nJetzt ausführen?", "CTI-Clients neu verbinden", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        var count = integratedCtiServer.ForceReconnectAllClients("manuelle Reparatur");
        CtiLog($"Manuelle CTI-Transportreparatur: {count} Client(s) zur Neuverbindung getrennt.");
        status.Text = $"{count} CTI-Client(s) werden neu verbunden.";
    }

    /// <summary>
    /// Order: drop tracked TAPI calls, end all virtual test calls, pause 1800 ms, then restart TAPI
    /// monitoring.
    /// </summary>
    private async Task ReleaseAllTapiCallsAndRecoverAsync()
    {
        if (integratedCtiTapi == null) throw new InvalidOperationException("TAPI-Überwachung läuft derzeit nicht.");
        if (MessageBox.Show(this, "Alle aktuell vom FL AnrufPilot verfolgten TAPI-Rufe werden jetzt mit lineDrop beendet und die TAPI-Überwachung anschließend neu geöffnet. Ein echtes laufendes Telefongespräch kann dadurch beendet werden.\n\nJetzt wirklich ausführen?", "TAPI-Rufe freigeben", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        integratedCtiTapi.ReleaseAllTrackedCalls();
        foreach (var old in virtualCtiCalls.Values.ToArray())
        {
            // The server may be null here because only the TAPI object was checked. Publishing is
            // then skipped, but phones are still told and the entry is removed.
            integratedCtiServer?.PublishCall(old with { State = "Beendet", Time = DateTimeOffset.Now });
            phones.ObserveExternal(new CallSignal("CTI-Test", "cti-test-" + old.DeviceId, old.LineName, old.CallId, "Eingehend", "Beendet", old.Caller, old.Called, DateTimeOffset.Now));
            virtualCtiCalls.Remove(old.CallId);
        }
        CtiLog("Manuelle TAPI-Freigabe angefordert · alle bekannten Calls werden aufgelegt.");
        await Task.Delay(1800);
        await RestartCtiTapiAsync("manuelle Freigabe hängender Calls");
    }

    /// <summary>
    /// Index 0 is Sunday, matching DayOfWeek. A null or empty list means every day. "Mo, Fr" on a
    /// Friday matches "Fr" ignoring case and spaces.
    /// </summary>
    private static bool IsCtiMaintenanceDay(DateTime local, string days)
    {
        var names = new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" };
        var listed = (days ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        return listed.Length == 0 || listed.Contains(names[(int)local.DayOfWeek], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The cooldown is clamped to 1–60 minutes. The timestamp is set before the restart, so a
    /// failed restart also waits out the cooldown. Scheduled restarts bypass this gate.
    /// </summary>
    private async Task TryRecoverCtiTapiAsync(string reason)
    {
        var cooldown = TimeSpan.FromMinutes(Math.Clamp(edit.CtiMaintenance.RecoveryCooldownMinutes, 1, 60));
        if (DateTimeOffset.UtcNow - lastCtiRecoveryUtc < cooldown) return;
        lastCtiRecoveryUtc = DateTimeOffset.UtcNow;
        CtiLog("TAPI-Watchdog startet automatische Reparatur: " + reason);
        await RestartCtiTapiAsync("Watchdog: " + reason);
    }
}

partial class MainForm
{
    /// <summary>
    /// Both preconditions throw before anything is saved or started, so a refused restart leaves
    /// the program running untouched.
    /// </summary>
    private void RestartWholeApplication(string reason)
    {
        if (string.IsNullOrWhiteSpace(Environment.ProcessPath)) throw new InvalidOperationException("Programmpfad für Neustart konnte nicht ermittelt werden.");
        if (edit.CtiMaintenance.SkipFullRestartDuringCalls && phones.ActiveCalls > 0) throw new InvalidOperationException("Es läuft noch mindestens ein KI/SIP-Gespräch. Gesamtneustart wurde nicht ausgeführt.");
        Save();
        CtiLog("FL AnrufPilot wird neu gestartet · " + reason);
        var exe = Environment.ProcessPath!;
        // cmd (elsewhere sh) waits about 2 s before starting the new instance, giving this process time
        // to shut down first. Under Mono the process is the runtime, which is handed the program's exe.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            Process.Start(new ProcessStartInfo("cmd.exe", "/d /c timeout /t 2 /nobreak >nul & start \"\" \"" + exe + "\" --maintenance-restart") { UseShellExecute = false, CreateNoWindow = true });
        else Process.Start(new ProcessStartInfo("/bin/sh", "-c 'sleep 2; exec \"$0\" \"$1\" --maintenance-restart' '" + exe + "' '" + Application.ExecutablePath + "'") { UseShellExecute = false });
        // Teardown cancels the shutdown token first, so pending awaits see cancellation. CTI, tray
        // and every timer are stopped before Close so no further maintenance pass runs.
        closing = true;
        shutdown.Cancel();
        StopIntegratedCti();
        Stop();
        tray.Visible = false;
        tray.Dispose();
        refresh.Stop();
        licenseTimer.Stop();
        telephonyScheduleTimer.Stop();
        ctiMaintenanceTimer.Stop();
        localRuntime.Dispose();
        Close();
    }
}
