/*
 * Runs FlowRunner.RunAsync on the flow from RulesTests.Valid with a FakeCall. FakeCall replays a
 * queue of keys and logs plays, transfers, assistant runs and hangups in the order they happen.
 * Run passes a fixed moment, so the path taken does not depend on when the test runs. It returns
 * the call log together with the status texts the flow reported.
 */
using AnrufPilot.Core;
using Xunit;

namespace AnrufPilot.Tests.Core;

// FlowRunner on the default flow: wilkommen (Ansage) → menu (1 ki, 2 handy, else ki) → ki (failure patch);
// patch and handy forward, patch falls back to auflegen.
public class FlowRunnerTests
{
    internal sealed class FakeCall(params char?[] keys) : ICall
    {
        private readonly Queue<char?> digits = new(keys);
        public readonly List<string> Log = [];
        public Func<Task> Ai = () => Task.CompletedTask;
        public bool Transfers = true;
        public string Id => "call-1";
        public string Caller => "0301234567";
        public Task PlayAsync(Announcement a, CancellationToken ct) { Log.Add("play " + a.Id); return Task.CompletedTask; }
        public void ClearDigits() { }
        /// <summary>
        /// Once the queue is empty, every wait returns null at once, which is the timeout case the
        /// tests rely on.
        /// </summary>
        public Task<char?> WaitDigitAsync(TimeSpan timeout, CancellationToken ct) => Task.FromResult(digits.Count > 0 ? digits.Dequeue() : null);
        /// <summary>
        /// Transfers decides whether each transfer reports success.
        /// </summary>
        public Task<bool> TransferAsync(string phone, CancellationToken ct) { Log.Add("transfer " + phone); return Task.FromResult(Transfers); }
        public Task RunAiAsync(CancellationToken ct) { Log.Add("ki"); return Ai(); }
        public void Hangup() => Log.Add("hangup");
    }

    private static async Task<(List<string> Log, List<string> Status)> Run(FakeCall call)
    {
        var status = new List<string>();
        await FlowRunner.RunAsync(RulesTests.Valid(), call, status.Add, CancellationToken.None, new DateTimeOffset(2025, 1, 3, 12, 0, 0, TimeSpan.Zero));
        return (call.Log, status);
    }

    [Fact]
    public async Task MenuKeyLeadsToTransferAndEndsWithoutHangup()
    {
        var (log, status) = await Run(new FakeCall('2'));
        // Key 2 leads straight to the transfer, and a successful transfer ends the flow without a
        // hangup.
        Assert.Equal(["play begruessung", "play menue", "transfer 01712222"], log);
        Assert.Equal("Weitergeleitet", status.Last());
    }

    [Fact]
    public async Task TimeoutGoesToFailureAndAFailingAssistantToTheFallback()
    {
        // With no keys, the menu falls to the assistant. The assistant's exception sends the flow
        // to the failure patch, and the failed transfer there falls back to a hangup.
        var call = new FakeCall { Ai = () => throw new InvalidOperationException("Dienst fehlt"), Transfers = false };
        var (log, status) = await Run(call);
        Assert.Equal(["play begruessung", "play menue", "ki", "transfer 0301111", "hangup"], log);
        Assert.Contains("KI nicht verfügbar – Ersatzablauf", status);
    }

    [Fact]
    public async Task ShortcutKeysOverrideTheMenuAndJumpOutOfTheAssistant()
    {
        // Key 0 has no menu target but the default shortcut leads back to the menu; key 1 starts the
        // assistant, which leaves through a shortcut to "handy".
        var call = new FakeCall('0', '1') { Ai = () => throw new FlowJumpException("handy") };
        var (log, _) = await Run(call);
        Assert.Equal(["play begruessung", "play menue", "play menue", "ki", "transfer 01712222"], log);
        // Without its menu node, the flow is refused by RunAsync with an
        // InvalidOperationException.
        var missing = RulesTests.Valid(); missing.Nodes.RemoveAll(n => n.Id == "menu");
        await Assert.ThrowsAsync<InvalidOperationException>(() => FlowRunner.RunAsync(missing, new FakeCall(), _ => { }, CancellationToken.None));
    }
}
