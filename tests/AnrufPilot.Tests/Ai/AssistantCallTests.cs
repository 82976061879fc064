/*
 * A whole call is driven through TelephonyHub against a SipPeer and a LocalService that fakes the
 * local speech engine. Progress is polled with Until, because the hub works on its own tasks.
 * Results are then read from the repository in a temporary folder. The refusal test builds a
 * SipCall directly with a LicenseService dated back. The command test runs AssistantSession over
 * Line, a fake ICall that only records transfers.
 */
using System.Text.Json;
using AnrufPilot.Core;
using AnrufPilot.Tests.Core;
using AnrufPilot.Tests.Sip;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using Xunit;

namespace AnrufPilot.Tests.Ai;

// The KI step of a call (SipCall.RunAiAsync with the local engine, over SIP from a peer on 127.0.0.1), its refusals,
// the realtime usage estimate and the rules AssistantSession carries out commands by.
public class AssistantCallTests
{
    // Every announcement is 200 ms of 0x33; the local service speaks 0x22, so the peer can tell them apart.
    private sealed class Fill : IAnnouncements
    { public Task<byte[]> GetPcmuAsync(Announcement a, Settings s, CancellationToken ct) => Task.FromResult(Enumerable.Repeat((byte)0x33, 1600).ToArray()); }
    /// <summary>
    /// Dispatch is off, and any submitted order is returned unchanged.
    /// </summary>
    private sealed class NoDispatch : IDispatch { public bool Enabled => false; public bool Automatic => false; public Task<Order> SubmitAsync(Order o, CancellationToken ct) => Task.FromResult(o); }

    /// <summary>
    /// Polls every 50 ms and throws TimeoutException once 15 s have passed without the condition
    /// holding.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(15); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException("Zustand nicht erreicht.");
    }

    [Fact]
    public async Task KiStepStoresTheCallersCallbackRequestUntilAKeyLeavesIt()
    {
        using var dir = new TempFolder(); using var peer = new SipPeer();
        // Takes a free port and closes it again, so the summary mail later tries a port where
        // nothing listens.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); closed.Start(); var smtpPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port; closed.Stop();
        // The reply is chosen by path: tts speaks 0x22, asr returns the caller's words, and any
        // other path (chat) returns a callback command with its fields.
        using var service = new LocalService((path, _) => path switch
        {
            "tts" => LocalService.Speech(0x22),
            "asr" => "{\"text\":\"Bitte um Rückruf wegen der Rechnung\"}",
            _ => "{\"action\":\"callback\",\"say\":\"Notiert.\",\"name\":\"Max Muster\",\"phone\":\"0301111\",\"reason\":\"Rechnung\"}"
        });
        var repo = dir.Repository(); var s = RulesTests.Valid();
        s.Sip = new SipSettings { Server = "127.0.0.1:" + peer.Port, Register = false, BindAddress = "127.0.0.1", LocalPort = peer.Program.Port };
        s.DirectSipFlowEnabled = true; s.UseFallbackNode = false; s.BusinessMode = "Allgemein"; s.Company = "Taxi Nord";
        s.Assistant.Enabled = true; s.Assistant.AutoEmailSummary = true; s.Mail = new() { Host = "127.0.0.1", Port = smtpPort, From = "pilot@example.test", To = "buero@example.test" };
        s.Local.Endpoint = service.Endpoint; s.Local.AccessToken = "tok"; s.Local.SilenceMs = 400;
        // Digit 2 is a shortcut that is also active during the KI step and jumps to the danach
        // node.
        s.Assistant.DtmfShortcuts = [new() { Digit = "2", Name = "Weiter", TargetNode = "danach", DuringAi = true }];
        s.Announcements = [new() { Id = "tschuess" }];
        s.StartNode = "ki";
        // After the KI step, the flow goes to danach by the shortcut, which plays tschuess and
        // then reaches ende, whose action hangs up.
        s.Nodes = [new() { Id = "ki", Action = NodeAction.KI, Failure = "ende" }, new() { Id = "danach", Action = NodeAction.Ansage, AnnouncementId = "tschuess", Next = "ende" },
            new() { Id = "ende", Action = NodeAction.Auflegen }];
        repo.SetSettings(s);
        // A fresh trial admits the local assistant.
        var hub = new TelephonyHub(repo, new Fill(), new NoDispatch(), new LicenseService(repo, new HttpClient(), "PC-1", DateTimeOffset.UtcNow));
        try
        {
            await hub.StartAsync(CancellationToken.None);
            await peer.Connect("k1" + Guid.NewGuid().ToString("N"));
            await peer.Caller.Heard(0x22); // the greeting
            // 300 ms of speech, then quiet longer than the pause the assistant waits for.
            await peer.Caller.Audio(TelephonyTests.Tone(440, 0, 300).Concat(Enumerable.Repeat((byte)0xFF, 4800)).ToArray());
            // The four requests are the greeting's tts, the asr of the tone, the chat, and the tts
            // of the reply "Notiert.".
            await Until(() => repo.GetCallbacks().Count == 1 && service.Requests.Count == 4);
            await peer.Caller.Key(2);
            // 0x33 comes only from Fill, so hearing it shows the tschuess announcement of danach
            // is playing.
            await peer.Caller.Heard(0x33); // the flow goes on at "danach", then hangs up
            // Hanging up arrives as a BYE from the program, which the peer accepts with 200.
            peer.Reply(await peer.Next("BYE"), 200, "OK");
            await Until(() => hub.LiveCalls.All(x => x.Ended.HasValue) && repo.GetConversations().Count == 1);
        }
        finally { hub.Dispose(); }

        Assert.Equal(["tts", "asr", "chat", "tts"], service.Requests.Select(r => r.Path));
        Assert.All(service.Requests, r => Assert.Equal("Bearer tok", r.Auth));
        Assert.Contains("Hier spricht der KI-Telefonassistent von Taxi Nord.", service.Requests[0].Body);
        Assert.Contains("Anrufernummer: 0301111.", service.Requests[2].Body);
        var callback = repo.GetCallbacks().Single();
        // The callback is linked to the only call recorded.
        Assert.Equal(("Max Muster", "0301111", "Rechnung", repo.Data.Calls.Single().Id), (callback.Name, callback.Phone, callback.Reason, callback.CallId));
        var record = repo.GetConversations().Single();
        Assert.Equal(("Ohne Abschluss beendet", "Max Muster", "Rückrufwunsch gespeichert"), (record.State, record.CallerName, record.Actions.Single()));
        // The conversation keeps the three fields the chat reply named.
        Assert.Equal(["name", "phone", "reason"], record.Fields.Keys.OrderBy(k => k));
        // The contact stored for the number takes the caller's name from the callback.
        Assert.Equal("Max Muster", repo.FindContact("0301111")?.Name);
        // The summary mail was attempted; no mail server answers here, which is noted with the conversation.
        Assert.StartsWith("Fehler", record.MailState);
    }

    [Theory]
    [InlineData("Lokal", 8, "Modul nicht freigeschaltet: ai-local")]
    [InlineData("OpenAI", 0, "Tagesbudget erreicht.")]
    public async Task AssistantIsRefusedAfterTheTrialAndOverTheDailyBudget(string engine, int installedDaysAgo, string refusal)
    {
        // The Lokal row has an installation 8 days old, so the module is refused. The OpenAI row
        // is installed today and refused only because the usage added below already fills the
        // budget.
        using var dir = new TempFolder(); var repo = dir.Repository(); var s = repo.Settings;
        s.Assistant.Enabled = true; s.Ai.ConversationEngine = engine; s.Ai.ApiKey = "sk-test"; s.Sip.BindAddress = "127.0.0.1";
        // Spent today as estimated from realtime usage: 250,000 audio tokens in and 125,000 out cost 2.50 + 2.50, the whole 5 USD.
        using var usage = JsonDocument.Parse("{\"input_token_details\":{\"audio_tokens\":250000},\"output_token_details\":{\"audio_tokens\":125000}}");
        // The estimated cost is booked as usage under the label früher in the settings' time zone.
        repo.AddUsage("früher", RealtimeAgent.Estimate(usage.RootElement, s.Ai), s.TimeZone);
        var transport = new SIPTransport();
        // The call is built directly, without a hub, so RunAiAsync meets the refusal checks with
        // these settings and this license.
        using var call = new SipCall("c1", "0301111", "100", new SIPUserAgent(transport, null), s, repo, new Fill(), new NoDispatch(), transport,
            new LicenseService(repo, new HttpClient(), "PC-1", DateTimeOffset.UtcNow.AddDays(-installedDaysAgo)), "primary", "Anlage 1");
        Assert.StartsWith(refusal, (await Assert.ThrowsAsync<InvalidOperationException>(() => call.RunAiAsync(CancellationToken.None))).Message);
    }

    [Fact]
    public void UsageDetailsReplaceTheTotalsInTheEstimate()
    {
        var ai = new AiSettings();
        decimal Cost(string usage) { using var d = JsonDocument.Parse(usage); return RealtimeAgent.Estimate(d.RootElement, ai); }
        Assert.Equal(0.0018m, Cost("{\"input_tokens\":1000,\"output_tokens\":500}")); // as text: 1000 · 0.6 + 500 · 2.4 per million
        // Detail counts replace the totals. Text costs 200 · 0.6 + 100 · 2.4 = 360 per million.
        // From the budget test's rates, audio costs 10 per million in and 20 per million out, so
        // 800 · 10 + 400 · 20 = 16000 per million. The sum is 0.01636.
        Assert.Equal(0.01636m, Cost("{\"input_tokens\":1000,\"output_tokens\":500,\"input_token_details\":{\"text_tokens\":200,\"audio_tokens\":800},\"output_token_details\":{\"text_tokens\":100,\"audio_tokens\":400}}"));
    }

    /// <summary>
    /// Plays nothing and never yields a digit; only transfer targets are recorded, and every
    /// transfer succeeds.
    /// </summary>
    private sealed class Line : ICall
    {
        public readonly List<string> Transfers = [];
        public string Id => "call-3"; public string Caller => "0301111";
        public Task PlayAsync(Announcement a, CancellationToken ct) => Task.CompletedTask;
        public void ClearDigits() { }
        public Task<char?> WaitDigitAsync(TimeSpan timeout, CancellationToken ct) => Task.FromResult<char?>(null);
        public Task<bool> TransferAsync(string phone, CancellationToken ct) { Transfers.Add(phone); return Task.FromResult(true); }
        public Task RunAiAsync(CancellationToken ct) => Task.CompletedTask;
        public void Hangup() { }
    }

    [Fact]
    public async Task CommandsNeedAnEnabledIdTheCallersConfirmationAndATransferTarget()
    {
        using var dir = new TempFolder(); var repo = dir.Repository(); var s = repo.Settings; var line = new Line();
        var session = new AssistantSession(s, repo, line, "Anlage 1", "100");
        Task<AssistantCommandResult> Run(string id, bool confirmed) => session.ExecuteAsync(id, "Rechnung", confirmed, CancellationToken.None);
        // An unknown id and the disabled mail command get the same refusal.
        Assert.Equal("Dieser Befehl ist nicht freigegeben.", (await Run("unbekannt", true)).Message);
        Assert.Equal("Dieser Befehl ist nicht freigegeben.", (await Run("mail", true)).Message); // switched off by default
        // Without confirmation the callback is neither Ok nor stored.
        Assert.False((await Run("callback", false)).Ok); // asks for the caller's confirmation first
        Assert.Empty(repo.GetCallbacks());
        // The id Callback with a capital C is accepted, so the command id match here ignores case.
        Assert.True((await Run("Callback", true)).Ok);
        Assert.Equal(("0301111", "Rechnung"), (repo.GetCallbacks().Single().Phone, repo.GetCallbacks().Single().Reason));
        // "human" names no number: it forwards to the fallback step's, and refuses while that has none.
        Assert.Equal("Kein Weiterleitungsziel eingerichtet.", (await Run("human", false)).Message);
        s.Nodes.Find(n => n.Id == s.FallbackNode)!.Phone = "0301234";
        // Once the fallback step has a phone, human transfers there and ends the session.
        Assert.True((await Run("human", false)).End);
        // A target on the command itself overrides the fallback step's number, as the second
        // recorded transfer shows.
        s.Assistant.Commands.Find(c => c.Id == "human")!.Target = "0171555";
        await Run("human", false);
        Assert.Equal(["0301234", "0171555"], line.Transfers);
    }
}
