/*
 * Checks a call-routing settings object and answers scheduling questions about it. Matches decides
 * whether a time-window rule covers a local moment, and StartNode uses it to pick the entry step
 * of a call. Reachable walks the step graph from the default start and from every enabled schedule
 * target. Validate gathers German error messages for the whole configuration, relying on Reachable
 * so that some checks apply only to steps a call can reach, and on ValidPhone and the weekday
 * table for format checks. Knowledge stands apart and ranks approved answers by keyword overlap
 * with a query.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace AnrufPilot.Core;

public static class Rules
{
    /// <summary>
    /// Converts an absolute instant to the wall-clock time of the named zone, and the result
    /// carries no offset. An unknown zone id makes FindSystemTimeZoneById throw, which Validate
    /// turns into its time-zone error.
    /// </summary>
    public static DateTime Local(DateTimeOffset now, string zone) =>
        TimeZoneInfo.ConvertTime(now, TimeZoneInfo.FindSystemTimeZoneById(zone)).DateTime;
    /// <summary>
    /// Weekday abbreviations indexed by DayOfWeek, so index 0 matches DayOfWeek.Sunday. Matches
    /// looks days up here, and Validate accepts only these spellings in comma-separated day lists.
    /// </summary>
    static readonly string[] Days = ["So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"];

    /// <summary>
    /// Checks the clock window first, then tests the date range and weekday against the day on
    /// which the window started.
    /// </summary>
    public static bool Matches(ScheduleRule r, DateTime local)
    {
        // A disabled rule, or a Start or End not in strict HH:mm form, yields false, so a
        // malformed rule never matches.
        if (!r.Enabled || !TimeOnly.TryParseExact(r.Start, "HH:mm", out var start) ||
            !TimeOnly.TryParseExact(r.End, "HH:mm", out var end))
            return false;
        var t = TimeOnly.FromDateTime(local);
        var day = local.Date;
        // A same-day window has an inclusive start and an exclusive end, so 08:00–17:00 accepts
        // 16:59 but not 17:00. When start equals end, neither branch runs and every time of day
        // passes, which leaves only the date and weekday checks.
        if (start < end)
        {
            if (t < start || t >= end) return false;
        }
        // This handles a window that crosses midnight. With 22:00–06:00, a local 02:00 on Tuesday
        // is before the end, so the day moves back to Monday and Monday's weekday and date bounds
        // decide. 23:00 keeps Tuesday, and 12:00 lies between end and start and is rejected.
        if (start > end)
        {
            if (t < end) day = day.AddDays(-1);
            else if (t < start) return false;
        }
        // && binds tighter than ||, so this rejects a day before FromDate or after ToDate,
        // comparing dates only. Both bounds are inclusive, and a missing bound leaves that side
        // open.
        if (r.FromDate.HasValue && day < r.FromDate.Value.Date ||
            r.ToDate.HasValue && day > r.ToDate.Value.Date) return false;
        // Blank entries from stray commas are dropped and the comparison ignores case. An empty
        // Days list matches no day at all.
        return r.Days.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
            .Contains(Days[(int)day.DayOfWeek], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The lowest Priority number wins, and OrderBy is stable, so equal priorities keep list order.
    /// The default StartNode is used when no rule matches or the winning rule's Node is null. The
    /// conversion to local time is repeated for each rule and throws on an unknown TimeZone.
    /// </summary>
    public static string StartNode(Settings s, DateTimeOffset now) =>
        s.Schedules.OrderBy(x => x.Priority)
            .FirstOrDefault(x => Matches(x, Local(now, s.TimeZone)))?.Node ?? s.StartNode;
    /// <summary>
    /// Breadth-first walk that returns every id visited. Ids that name no node are still recorded
    /// in the result but not expanded, and the seen set stops cycles between steps.
    /// </summary>
    public static HashSet<string> Reachable(Settings s)
    {
        HashSet<string> seen = [];
        Queue<string> queue = new(s.Schedules.Where(r => r.Enabled).Select(r => r.Node).Prepend(s.StartNode));
        while (queue.TryDequeue(out var id))
        {
            if (!seen.Add(id)) continue;
            var node = s.Nodes.Find(n => n.Id == id);
            if (node == null) continue;
            // Outgoing edges depend on the action. Announcement and waiting steps follow Next, and
            // menus follow node.Digit for each of the twelve keypad keys plus Failure. Forwarding
            // steps follow only Failure, and AI steps follow Failure plus the global fallback step
            // when that is switched on. Any other action ends the path.
            IEnumerable<string> targets = node.Action switch
            {
                NodeAction.Ansage or NodeAction.Warten => [node.Next],
                NodeAction.Menü => "0123456789*#".Select(node.Digit).Append(node.Failure),
                NodeAction.Weiterleiten => [node.Failure],
                NodeAction.KI => s.UseFallbackNode ? [node.Failure, s.FallbackNode] : [node.Failure],
                _ => []
            };
            // Null or empty targets stand for an unused branch and are not queued.
            foreach (var t in targets.Where(t => !string.IsNullOrEmpty(t))) queue.Enqueue(t);
        }
        return seen;
    }
    /// <summary>
    /// Returns every problem found as a user message, and an empty list means the settings passed.
    /// All checks run, so one bad value does not hide the others.
    /// </summary>
    public static List<string> Validate(Settings s)
    {
        var errors = new List<string>();

        // Ids
        var ids = s.Nodes.Select(x => x.Id).ToHashSet();
        // Reachability is computed once, so the forwarding-number and AI-fallback checks skip
        // steps no call can reach.
        var active = Reachable(s);
        // The set collapses duplicate ids, so a count below the node count means at least one id
        // repeats.
        if (s.Nodes.Any(x => string.IsNullOrWhiteSpace(x.Id)) || ids.Count != s.Nodes.Count) errors.Add("Abläufe benötigen eindeutige Kennungen.");
        if (!ids.Contains(s.StartNode)) errors.Add("Der Standard-Startschritt fehlt.");
        if (s.UseFallbackNode && !ids.Contains(s.FallbackNode)) errors.Add("Der Ausfallschritt fehlt.");

        foreach (var n in s.Nodes)
        {
            // Every target a step names must be an existing node id, whether or not the step is
            // reachable.
            if (n.Targets().Any(x => !ids.Contains(x))) errors.Add($"{n.Name}: Zielschritt existiert nicht.");
            if ((n.Action == NodeAction.Ansage || n.Action == NodeAction.Menü) && !s.Announcements.Any(a => a.Id == n.AnnouncementId))
                errors.Add($"{n.Name}: Ansage fehlt.");
            // Forwarding steps that no call reaches are not checked for a valid number.
            if (active.Contains(n.Id) && n.Action == NodeAction.Weiterleiten && !ValidPhone(n.Phone))
                errors.Add($"{n.Name}: Weiterleitungsnummer fehlt oder ist ungültig.");
            // The seconds range applies to every step, whatever its action.
            if (n.Seconds is < 1 or > 120) errors.Add($"{n.Name}: Zeit muss 1 bis 120 Sekunden sein.");
        }
        if (s.Announcements.Select(x => x.Id).Distinct().Count() != s.Announcements.Count)
            errors.Add("Ansage-Kennungen müssen eindeutig sein.");
        // The fallback step must be a forwarding step only when the fallback is on and some
        // reachable AI step exists. A missing fallback node also fails this test, because the
        // null-conditional yields null.
        if (s.UseFallbackNode && s.Nodes.Any(n => active.Contains(n.Id) && n.Action == NodeAction.KI) &&
            s.Nodes.Find(n => n.Id == s.FallbackNode)?.Action != NodeAction.Weiterleiten)
            errors.Add("Als Zentrale für die KI bitte einen Weiterleitungsschritt auswählen.");

        // Disabled schedules are skipped entirely, and Matches never selects them either.
        foreach (var r in s.Schedules.Where(r => r.Enabled))
        {
            if (!ids.Contains(r.Node)) errors.Add($"{r.Name}: Zeitplan-Ziel fehlt.");
            if (!TimeOnly.TryParseExact(r.Start, "HH:mm", out _) || !TimeOnly.TryParseExact(r.End, "HH:mm", out _))
                errors.Add($"{r.Name}: Uhrzeit als HH:mm eingeben.");
            // A day is accepted here only in the exact spelling of the table, while Matches
            // compares ignoring case.
            if (r.Days.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
                .Any(d => !Days.Contains(d))) errors.Add($"{r.Name}: Wochentage Mo,Di,Mi,Do,Fr,Sa,So verwenden.");
            // The order check needs both dates, so one open end is allowed.
            if (r.FromDate is { } from && r.ToDate is { } until && from > until) errors.Add($"{r.Name}: Datumsbereich ist vertauscht.");
        }
        // The time zone is tested by converting the current instant, and any exception counts as
        // invalid.
        try { Local(DateTimeOffset.UtcNow, s.TimeZone); } catch { errors.Add("Zeitzone ist ungültig."); }
        if (s.MaxCallSeconds is < 30 or > 1800) errors.Add("Gesprächslimit: 30 bis 1800 Sekunden.");

        // SIP
        if (s.Sip.LocalPort is < 1024 or > 65535) errors.Add("SIP-Port: 1024 bis 65535.");
        if (s.Sip.MaxConcurrentCalls is < 1 or > 8) errors.Add("Gleichzeitige Anrufe: 1 bis 8.");
        // MPC dispatch and HTTP dispatch may not both be on, and having neither is not reported
        // here.
        if (s.Mpc.Enabled && s.Dispatch.HttpEnabled) errors.Add("Genau einen Dispatch aktivieren.");
        if (s.Sip.TransferMethod is not ("REFER" or "Brücke")) errors.Add("Weiterleitungsart ist ungültig.");
        if (s.Sip.DialTimeoutSeconds is < 10 or > 60) errors.Add("Klingelzeit muss 10 bis 60 Sekunden sein.");
        // An empty dial prefix is allowed, but a non-empty one must pass the phone pattern.
        if (s.Sip.DialPrefix.Length > 0 && !ValidPhone(s.Sip.DialPrefix)) errors.Add("Amtskennziffer ist ungültig.");
        if (s.FritzMonitor.Port is < 1 or > 65535)
            errors.Add("FRITZ!Box-CallMonitor-Port Anlage 1 ist ungültig.");
        // Collects the local UDP ports of the SIP connections that will start. The main port
        // counts only when its server is set. An additional connection counts only when it is
        // enabled, SIP-enabled and has a server.
        var sipPorts = new List<int>();
        if (!string.IsNullOrWhiteSpace(s.Sip.Server)) sipPorts.Add(s.Sip.LocalPort);
        foreach (var connection in s.AdditionalConnections.Where(x => x.Enabled))
        {
            // The call-monitor port is checked before the SIP skip, so it applies to every enabled
            // connection even when SIP is off.
            if (connection.FritzMonitor.Port is < 1 or > 65535)
                errors.Add($"{connection.Name}: CallMonitor-Port ist ungültig.");
            if (!connection.SipEnabled || string.IsNullOrWhiteSpace(connection.Sip.Server)) continue;
            sipPorts.Add(connection.Sip.LocalPort);
            if (connection.Sip.LocalPort is < 1024 or > 65535)
                errors.Add($"{connection.Name}: lokaler SIP-Port muss zwischen 1024 und 65535 liegen.");
            if (connection.Sip.MaxConcurrentCalls is < 1 or > 8)
                errors.Add($"{connection.Name}: gleichzeitige Anrufe müssen zwischen 1 und 8 liegen.");
            if (connection.Sip.TransferMethod is not ("REFER" or "Brücke"))
                errors.Add($"{connection.Name}: Weiterleitungsart ist ungültig.");
            if (connection.Sip.Register &&
                (string.IsNullOrWhiteSpace(connection.Sip.User) || string.IsNullOrWhiteSpace(connection.Sip.Password)))
                errors.Add($"{connection.Name}: SIP-Benutzer und Passwort fehlen.");
        }
        // A distinct count below the list count means two active connections would bind the same
        // port, for example 5060 twice.
        if (sipPorts.Count != sipPorts.Distinct().Count())
            errors.Add("Jede gleichzeitig aktive SIP-Anlage benötigt einen eigenen lokalen UDP-Port.");

        // Spracherkennung / KI
        if (s.Local.SilenceMs is < 400 or > 1800 || s.Local.NoiseThreshold is < 100 or > 3000)
            errors.Add("Lokale Spracherkennung: Pause/Geräuschschwelle prüfen.");
        if (s.Ai.DailyBudgetUsd <= 0) errors.Add("Das KI-Tagesbudget muss größer als null sein.");
        // Language codes compare ignoring case, so de-de is accepted.
        if (!new[] { "de-DE", "en-US", "nl-NL", "fr-FR", "pl-PL", "tr-TR", "es-ES", "it-IT", "pt-PT" }
            .Contains(s.Ai.Language, StringComparer.OrdinalIgnoreCase)) errors.Add("KI-Sprache ist ungültig.");

        var activeQuestions = s.Assistant.Questions.Where(q => q.Enabled).ToList();
        // The pattern already rejects empty keys. The whitespace test runs first and keeps a null
        // key away from Regex.IsMatch, which throws on null.
        if (activeQuestions.Any(q => string.IsNullOrWhiteSpace(q.Key) || !Regex.IsMatch(q.Key, @"^[a-zA-Z0-9_]{1,40}$")))
            errors.Add("Fragen & Befehle: Feldschlüssel dürfen nur Buchstaben, Zahlen und _ enthalten.");
        // Keys compare ignoring case, so Name and name on two active questions collide.
        if (activeQuestions.Select(q => q.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != activeQuestions.Count)
            errors.Add("Fragen & Befehle: aktive Feldschlüssel müssen eindeutig sein.");
        if (activeQuestions.Any(q => string.IsNullOrWhiteSpace(q.Question)))
            errors.Add("Fragen & Befehle: jede aktive Frage benötigt einen Fragetext.");
        if (activeQuestions.Any(q => !new[] { "Alle", "Allgemein", "Taxi" }.Contains(q.Mode, StringComparer.OrdinalIgnoreCase)))
            errors.Add("Fragen & Befehle: Modus muss Alle, Allgemein oder Taxi sein.");
        // Only enabled commands are grouped, so a disabled command with a repeated id is not
        // counted.
        if (s.Assistant.Commands.Where(c => c.Enabled).GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            errors.Add("Fragen & Befehle: Befehlskennungen müssen eindeutig sein.");
        if (s.Assistant.Commands.Any(c => c.Enabled && !new[] { "Speichern", "E-Mail senden", "Weiterleiten", "Rückruf speichern" }.Contains(c.Action, StringComparer.OrdinalIgnoreCase)))
            errors.Add("Fragen & Befehle: unbekannte Befehlsaktion. Erlaubt sind Speichern, E-Mail senden, Weiterleiten und Rückruf speichern.");
        // An empty forward target passes, and only a non-empty one must match the phone pattern.
        if (s.Assistant.Commands.Any(c => c.Enabled && string.Equals(c.Action, "Weiterleiten", StringComparison.OrdinalIgnoreCase) && c.Target.Length > 0 && !ValidPhone(c.Target)))
            errors.Add("Fragen & Befehle: ein Weiterleitungsziel ist ungültig.");

        // Tastensteuerung: eindeutige Tasten
        var activeShortcuts = s.Assistant.DtmfShortcuts.Where(x => x.Enabled).ToList();
        // Each active shortcut must be exactly one keypad character, from the same twelve keys a
        // menu step branches on.
        if (activeShortcuts.Any(x => x.Digit.Length != 1 || !"0123456789*#".Contains(x.Digit[0])))
            errors.Add("Tastensteuerung: erlaubt sind nur 0-9, * und #.");
        if (activeShortcuts.GroupBy(x => x.Digit).Any(g => g.Count() > 1))
            errors.Add("Tastensteuerung: jede Taste darf nur einmal aktiv belegt sein.");
        if (activeShortcuts.Any(x => !ids.Contains(x.TargetNode)))
            errors.Add("Tastensteuerung: mindestens ein Zielschritt existiert nicht.");

        // CTI-Betriebsmodus
        if (s.CtiMaintenance.HealthIntervalSeconds is < 15 or > 300)
            errors.Add("CTI-Watchdog: Prüfintervall muss zwischen 15 und 300 Sekunden liegen.");
        if (s.CtiMaintenance.RecoveryCooldownMinutes is < 1 or > 60)
            errors.Add("CTI-Watchdog: Reparaturpause muss zwischen 1 und 60 Minuten liegen.");
        if (s.CtiMaintenance.StaleRingingSeconds is < 30 or > 1800)
            errors.Add("CTI-Watchdog: Klingel-Timeout muss zwischen 30 und 1800 Sekunden liegen.");
        if (s.CtiMaintenance.StaleSetupSeconds is < 30 or > 1800)
            errors.Add("CTI-Watchdog: Verbindungsaufbau-Timeout muss zwischen 30 und 1800 Sekunden liegen.");
        if (s.CtiMaintenance.StaleDisconnectedSeconds is < 5 or > 300)
            errors.Add("CTI-Watchdog: Getrennt-Timeout muss zwischen 5 und 300 Sekunden liegen.");
        // Zero is allowed for the maximum connected duration, unlike the other watchdog ranges.
        if (s.CtiMaintenance.MaxConnectedMinutes is < 0 or > 1440)
            errors.Add("CTI-Watchdog: maximale Gesprächsdauer muss zwischen 0 und 1440 Minuten liegen.");
        if (s.CtiMaintenance.VirtualTestAutoEndSeconds is < 10 or > 600)
            errors.Add("CTI-Watchdog: Testanruf-Timeout muss zwischen 10 und 600 Sekunden liegen.");
        if (s.CtiMaintenance.TransportCallAckTimeoutSeconds is < 5 or > 60)
            errors.Add("CTI-Transport-Watchdog: Ruf-Bestätigungs-Timeout muss zwischen 5 und 60 Sekunden liegen.");
        if (s.CtiMaintenance.TransportStaleSeconds is < 30 or > 300)
            errors.Add("CTI-Transport-Watchdog: Client-Stale-Timeout muss zwischen 30 und 300 Sekunden liegen.");
        // Restart time, days and mode are validated only when the scheduled restart is on.
        if (s.CtiMaintenance.ScheduledRestartEnabled)
        {
            if (!TimeOnly.TryParseExact(s.CtiMaintenance.ScheduledRestartTime, "HH:mm", out _))
                errors.Add("CTI-Wartung: Neustartzeit muss HH:mm sein.");
            if (s.CtiMaintenance.ScheduledRestartDays.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
                .Any(d => !Days.Contains(d)))
                errors.Add("CTI-Wartung: Wochentage Mo,Di,Mi,Do,Fr,Sa,So verwenden.");
            if (s.CtiMaintenance.ScheduledRestartMode is not ("CTI/TAPI" or "Gesamtprogramm"))
                errors.Add("CTI-Wartung: Neustartart ist ungültig.");
        }
        // The port ranges and the equality check apply even when the CTI server is disabled.
        if (s.CtiServer.Port is < 1024 or > 65535 || s.CtiServer.DiscoveryPort is < 1024 or > 65535)
            errors.Add("CTI-Zentrale: Ports müssen zwischen 1024 und 65535 liegen.");
        if (s.CtiServer.Port == s.CtiServer.DiscoveryPort)
            errors.Add("CTI-Zentrale: Server- und Suchport müssen verschieden sein.");
        if (s.CtiServer.Enabled && s.CtiServer.Clients.All(x => !x.Enabled))
            errors.Add("CTI-Zentrale: mindestens einen Arbeitsplatz-Zugang aktivieren.");
        // A client token shorter than 32 characters fails, as does a blank name.
        if (s.CtiServer.Clients.Any(x => x.Enabled && (string.IsNullOrWhiteSpace(x.Name) || x.Token.Length < 32)))
            errors.Add("CTI-Zentrale: jeder aktive Arbeitsplatz benötigt Namen und sicheren Zugangsschlüssel.");
        if (s.CtiServer.Clients.Where(x => x.Enabled).GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            errors.Add("CTI-Zentrale: Arbeitsplatznamen müssen eindeutig sein.");
        // Lines are keyed by LineKey, or by Source:DeviceId when the key is blank, compared
        // ignoring case. Two blank-keyed lines with Source TAPI and DeviceId 3 both become TAPI:3
        // and are reported.
        if (s.CtiServer.Lines.Where(x => x.Enabled)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.LineKey) ? $"{x.Source}:{x.DeviceId}" : x.LineKey,
                StringComparer.OrdinalIgnoreCase)
            .Any(g => g.Count() > 1))
            errors.Add("CTI-Zentrale: eine Leitung darf nur einmal zugeordnet sein.");

        // Eingehende Aktionen je CTI-Leitung
        foreach (var line in s.CtiServer.Lines.Where(x => x.Enabled))
        {
            // The mode is normalized before it is compared with KI and Umleiten. The assistant
            // extension is required only on TAPI lines.
            var mode = CtiIncomingRouting.Normalize(line.DefaultIncomingMode);
            if (mode == "KI" && line.Source.Equals("TAPI", StringComparison.OrdinalIgnoreCase) && !ValidPhone(line.AssistantExtension))
                errors.Add($"CTI-Zentrale · {line.Name}: für KI fehlt eine gültige interne Assistenten-Nebenstelle.");
            if (mode == "Umleiten" && !ValidPhone(line.DefaultForwardTarget))
                errors.Add($"CTI-Zentrale · {line.Name}: für Standard-Umleitung fehlt ein gültiges Ziel.");
            // A null rule list is treated as empty, and disabled rules are skipped.
            foreach (var rule in line.TimeRules ?? [])
            {
                if (!rule.Enabled) continue;
                if (!TimeOnly.TryParseExact(rule.Start, "HH:mm", out _) ||
                    !TimeOnly.TryParseExact(rule.End, "HH:mm", out _))
                    errors.Add($"CTI-Zentrale · {line.Name} · {rule.Name}: Start/Ende müssen HH:mm sein.");
                if (rule.Days.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
                    .Any(d => !Days.Contains(d)))
                    errors.Add($"CTI-Zentrale · {line.Name} · {rule.Name}: Wochentage Mo,Di,Mi,Do,Fr,Sa,So verwenden.");
                var action = CtiIncomingRouting.Normalize(rule.Mode);
                if (action == "KI" && line.Source.Equals("TAPI", StringComparison.OrdinalIgnoreCase) && !ValidPhone(line.AssistantExtension))
                    errors.Add($"CTI-Zentrale · {line.Name} · {rule.Name}: KI-Nebenstelle fehlt.");
                // A rule with a blank target falls back to the line's default forward target, so
                // that default must then be valid.
                if (action == "Umleiten" && !ValidPhone(string.IsNullOrWhiteSpace(rule.Target) ? line.DefaultForwardTarget : rule.Target))
                    errors.Add($"CTI-Zentrale · {line.Name} · {rule.Name}: Umleitungsziel fehlt oder ist ungültig.");
            }
        }

        // Aufnahme
        if (s.Recording.Enabled && (string.IsNullOrWhiteSpace(s.Recording.Purpose) || s.Recording.Purpose.Length > 200))
            errors.Add("Aufnahmezweck: 1 bis 200 Zeichen angeben.");
        // The purpose is required only while recording is on, but these length and retention
        // limits are always checked.
        if (s.Recording.MaxSeconds is < 10 or > 600 || s.Recording.RetentionDays is < 1 or > 30)
            errors.Add("Aufnahmelimit: 10–600 Sekunden; Löschfrist: 1–30 Tage.");

        return errors;
    }
    /// <summary>
    /// Allows an optional leading plus, then 1 to 30 digits, star or hash characters. Spaces,
    /// dashes and brackets fail, so *21# passes and 030 123 does not.
    /// </summary>
    public static bool ValidPhone(string value) => Regex.IsMatch(value, @"^\+?[0-9*#]{1,30}$");
    /// <summary>
    /// Ranks approved entries with a non-empty answer by how many keywords longer than two
    /// characters occur in the query, ignoring case. Matching is by substring, so the keyword taxi
    /// also scores for taxifahrt. The five best are returned as Keywords: answer lines joined by
    /// newlines, or an empty string when nothing scores. Each answer is cut to 1000 characters, and
    /// ties keep list order because OrderByDescending is stable.
    /// </summary>
    public static string Knowledge(Settings s, string query) => string.Join("\n", s.Knowledge
        .Where(k => k.Approved && k.Answer.Length > 0)
        .Select(k => new { k, score = Regex.Split(k.Keywords.ToLowerInvariant(), @"\W+").Count(w => w.Length > 2 && query.Contains(w, StringComparison.OrdinalIgnoreCase)) })
        .Where(x => x.score > 0).OrderByDescending(x => x.score).Take(5)
        .Select(x => x.k.Keywords + ": " + x.k.Answer[..Math.Min(1000, x.k.Answer.Length)]));
}
