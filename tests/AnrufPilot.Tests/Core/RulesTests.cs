/*
 * Checks the rule functions that decide where a call goes: schedule matching by weekday and time,
 * picking the start node by priority, CTI line time rules, the messages of Rules.Validate, and the
 * set of reachable nodes. Valid builds default settings in UTC with a number on every forwarding
 * node. Each validation test therefore breaks exactly one rule and looks for that rule's message.
 */
using AnrufPilot.Core;
using Xunit;

namespace AnrufPilot.Tests.Core;

// Schedules, CTI time rules, Rules.Validate and Rules.Reachable. 2025-01-03 is a Friday, 2025-01-06 a Monday.
public class RulesTests
{
    /// <summary>
    /// Shared with other test classes: gives patch and every other forwarding node a phone number,
    /// without which Validate reports the two messages checked in
    /// FreshSettingsOnlyLackTheForwardingNumbers.
    /// </summary>
    internal static Settings Valid()
    {
        var s = new Settings { TimeZone = "UTC" };
        foreach (var n in s.Nodes.Where(n => n.Action == NodeAction.Weiterleiten)) n.Phone = n.Id == "patch" ? "0301111" : "01712222";
        return s;
    }

    [Fact]
    public void ScheduleAcrossMidnightBelongsToTheDayItOpened()
    {
        // Spaces and lower case in Days still match, so day names are trimmed and compared without
        // regard to case.
        var r = new ScheduleRule { Days = " mo, fr ", Start = "22:00", End = "06:00" };
        // The start time is inclusive: Friday at exactly 22:00 matches.
        Assert.True(Rules.Matches(r, new DateTime(2025, 1, 3, 22, 0, 0)));
        Assert.True(Rules.Matches(r, new DateTime(2025, 1, 4, 5, 59, 0)));   // Saturday morning, opened Friday
        Assert.False(Rules.Matches(r, new DateTime(2025, 1, 4, 6, 0, 0)));   // end is exclusive
        Assert.False(Rules.Matches(r, new DateTime(2025, 1, 4, 23, 0, 0)));  // Saturday evening is not listed
        Assert.False(Rules.Matches(r, new DateTime(2025, 1, 3, 3, 0, 0)));   // Friday morning belongs to Thursday
        Assert.False(Rules.Matches(r, new DateTime(2025, 1, 3, 12, 0, 0)));
        // With ToDate on the Friday, Saturday 03:00 still matches because the window opened on the
        // Friday.
        r.ToDate = new DateTime(2025, 1, 3);
        Assert.True(Rules.Matches(r, new DateTime(2025, 1, 4, 3, 0, 0)));    // date bound is checked on the opening day
        // With ToDate on the Thursday, the window opening on Friday lies past the bound, so the
        // early Saturday hours no longer match.
        r.ToDate = new DateTime(2025, 1, 2);
        Assert.False(Rules.Matches(r, new DateTime(2025, 1, 4, 3, 0, 0)));
    }

    [Fact]
    public void StartNodeTakesTheLowestPriorityMatch()
    {
        var s = Valid();
        // At Friday 23:10 both rules match and "Fahrer" wins with priority 5 over 10; at 23:40
        // only "Nacht" is left, even though it sets no times.
        s.Schedules = [new() { Name = "Nacht", Priority = 10, Days = "Fr", Node = "geschlossen" }, new() { Name = "Fahrer", Priority = 5, Days = "Fr", Start = "23:00", End = "23:30", Node = "handy" }];
        Assert.Equal("handy", Rules.StartNode(s, new DateTimeOffset(2025, 1, 3, 23, 10, 0, TimeSpan.Zero)));
        Assert.Equal("geschlossen", Rules.StartNode(s, new DateTimeOffset(2025, 1, 3, 23, 40, 0, TimeSpan.Zero)));
        // At noon neither schedule matches, so the default start node, spelled "wilkommen" in the
        // default settings, is returned.
        Assert.Equal("wilkommen", Rules.StartNode(s, new DateTimeOffset(2025, 1, 3, 12, 0, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void CtiTimeRulesAcrossMidnightAndPriority()
    {
        // The unknown DefaultIncomingMode "irgendwas" resolves to "Signalisieren", and targets are
        // trimmed, so " 030 " becomes "030".
        var line = new CtiLineRule { DefaultIncomingMode = "irgendwas", DefaultForwardTarget = " 030 ", TimeRules =
        [
            new() { Name = "Nacht", Days = "Mo", Start = "22:00", End = "06:00", Mode = "ki", Priority = 20 },
            new() { Name = "Früh", Days = "Di", Start = "00:00", End = "08:00", Mode = "UMLEITEN", Target = " 0171 ", Priority = 10 },
            new() { Name = "Aus", Enabled = false, Days = "Di", Start = "00:00", End = "00:00", Mode = "ki", Priority = 1 },
        ] };
        // Monday 22:00–06:00 covers Tuesday 03:00; Monday 03:00 belongs to a window opened on
        // Sunday, which is not listed.
        Assert.True(CtiIncomingRouting.Matches(line.TimeRules[0], new DateTime(2025, 1, 7, 3, 0, 0)));
        Assert.False(CtiIncomingRouting.Matches(line.TimeRules[0], new DateTime(2025, 1, 6, 3, 0, 0)));
        // At Tuesday 03:00 both "Nacht" (20) and "Früh" (10) match and "Früh" wins; "UMLEITEN" is
        // normalised to "Umleiten". "Aus" has priority 1 but is disabled, so it is ignored.
        Assert.Equal(new CtiResolvedIncomingAction("Umleiten", "0171", "Zeitregel: Früh"), CtiIncomingRouting.Resolve(line, new DateTime(2025, 1, 7, 3, 0, 0)));
        // A KI rule carries no target, so the resolved target is empty even though the line has a
        // default one.
        Assert.Equal(new CtiResolvedIncomingAction("KI", "", "Zeitregel: Nacht"), CtiIncomingRouting.Resolve(line, new DateTime(2025, 1, 6, 23, 0, 0)));
        // Tuesday 09:00 falls outside every rule, so the line's defaults apply and the reason
        // reads "Standard".
        Assert.Equal(new CtiResolvedIncomingAction("Signalisieren", "030", "Standard"), CtiIncomingRouting.Resolve(line, new DateTime(2025, 1, 7, 9, 0, 0)));
    }

    [Fact]
    public void FreshSettingsOnlyLackTheForwardingNumbers()
    {
        var s = new Settings { TimeZone = "UTC" };
        // Messages come back in node order, and these two are the only ones for untouched
        // defaults.
        Assert.Equal(["Zur Zentrale: Weiterleitungsnummer fehlt oder ist ungültig.", "Handy / Fahrer: Weiterleitungsnummer fehlt oder ist ungültig."], Rules.Validate(s));
        Assert.Empty(Rules.Validate(Valid()));
    }

    [Fact]
    public void ValidateReportsEachBrokenRule()
    {
        // Each case starts from Valid and only checks that the message is among the results, not
        // that it is the only one.
        static void Reports(string message, Action<Settings> change) { var s = Valid(); change(s); Assert.Contains(message, Rules.Validate(s)); }
        Reports("Der Standard-Startschritt fehlt.", s => s.StartNode = "fehlt");
        Reports("Als Zentrale für die KI bitte einen Weiterleitungsschritt auswählen.", s => s.FallbackNode = "wilkommen");
        Reports("Hauptmenü: Zielschritt existiert nicht.", s => s.Nodes.Find(n => n.Id == "menu")!.Digit3 = "weg");
        Reports("Begrüßung: Ansage fehlt.", s => s.Announcements.RemoveAll(a => a.Id == "begruessung"));
        // A number written as "030 123" counts as invalid, so the message appears even though a
        // value is set.
        Reports("Zur Zentrale: Weiterleitungsnummer fehlt oder ist ungültig.", s => s.Nodes.Find(n => n.Id == "patch")!.Phone = "030 123");
        Reports("Nacht: Uhrzeit als HH:mm eingeben.", s => s.Schedules.Add(new() { Name = "Nacht", Start = "25:00", Node = "geschlossen" }));
        Reports("Nacht: Wochentage Mo,Di,Mi,Do,Fr,Sa,So verwenden.", s => s.Schedules.Add(new() { Name = "Nacht", Days = "Mo,Xy", Node = "geschlossen" }));
        Reports("Zeitzone ist ungültig.", s => s.TimeZone = "Nirgendwo/Stadt");
        Reports("Tastensteuerung: mindestens ein Zielschritt existiert nicht.", s => s.Assistant.DtmfShortcuts[0].TargetNode = "weg");
        // A second connection to the same server on the same LocalPort as the main SIP account
        // triggers the port clash.
        Reports("Jede gleichzeitig aktive SIP-Anlage benötigt einen eigenen lokalen UDP-Port.", s =>
        {
            s.Sip.Server = "127.0.0.1";
            s.AdditionalConnections.Add(new() { Sip = new() { Server = "127.0.0.1", LocalPort = s.Sip.LocalPort, User = "u", Password = "p" } });
        });
        // Turning the CTI server on with no workstation account enabled is refused.
        Reports("CTI-Zentrale: mindestens einen Arbeitsplatz-Zugang aktivieren.", s => s.CtiServer.Enabled = true);
        // Forwarding steps no call can reach may stay incomplete.
        var unreachable = Valid(); unreachable.Nodes.Add(new() { Id = "frei", Name = "Frei", Action = NodeAction.Weiterleiten });
        Assert.Empty(Rules.Validate(unreachable));
    }

    [Fact]
    public void ReachableFollowsEachActionAndTheFallback()
    {
        // From a, an announcement follows Next to b but not Failure. Menu b follows its digits,
        // "#" and Failure, even to x, which is no node. Forwarding step d, reachable only as
        // fallback, follows Failure e but not Next, and hang-up step e follows nothing. f enters
        // through an enabled schedule, and the disabled schedule's g never does.
        var s = new Settings
        {
            StartNode = "a", FallbackNode = "d",
            Nodes =
            [
                new() { Id = "a", Action = NodeAction.Ansage, Next = "b", Failure = "nie" },
                new() { Id = "b", Action = NodeAction.Menü, Digit1 = "c", DigitHash = "a", Failure = "x" },
                new() { Id = "c", Action = NodeAction.KI },
                new() { Id = "d", Action = NodeAction.Weiterleiten, Next = "nie", Failure = "e" },
                new() { Id = "e", Action = NodeAction.Auflegen, Next = "nie" },
                new() { Id = "f", Action = NodeAction.Warten, Next = "e" },
            ],
            Schedules = [new() { Node = "f" }, new() { Node = "g", Enabled = false }],
        };
        // Sorted because only membership is compared; "nie" appearing nowhere proves the ignored
        // Next and Failure links.
        Assert.Equal(["a", "b", "c", "d", "e", "f", "x"], Rules.Reachable(s).OrderBy(x => x));
        s.UseFallbackNode = false;
        // Without the fallback d drops out, while e stays reachable through f.
        Assert.Equal(["a", "b", "c", "e", "f", "x"], Rules.Reachable(s).OrderBy(x => x));
    }
}
