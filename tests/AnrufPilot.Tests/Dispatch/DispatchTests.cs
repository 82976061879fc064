/*
 * Runs DispatchRouter end to end against a TlsListener that records every HTTPS request and
 * answers it with a scripted status and body. Each test first calls Router, which points the
 * MPC/TARIS settings and the own-dispatch settings at the listener and switches on one of them.
 * The test then stores an order, submits it, and checks the returned order, the copy in the
 * repository and the exact requests that were sent. The helpers share the repository and the
 * server field, so Router must run before Seen or any check on server.Requests. The last test
 * sends the same kind of order through RealtimeAgent's booking step.
 */
using System.Reflection;
using System.Text.Json;
using AnrufPilot.Core;
using AnrufPilot.Tests.Core;
using AnrufPilot.Windows;
using Xunit;

namespace AnrufPilot.Tests.Dispatch;

// DispatchRouter to MPC/TARIS and to the own HTTPS interface, each a local TLS listener.
public sealed class DispatchTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly Repository repo;
    /// <summary>
    /// Set by Router. Dispose releases it only when a test has created one.
    /// </summary>
    private TlsListener? server;

    public DispatchTests() => repo = folder.Repository();
    public void Dispose() { server?.Dispose(); folder.Dispose(); }

    /// <summary>
    /// Both dispatch configurations are written every time, but only one is switched on: mpc true
    /// enables MPC and disables HTTP, and false does the reverse. The router picks its target from
    /// these settings. trialDaysAgo moves the licence trial's start into the past, and 8 days is
    /// enough to refuse both modules.
    /// </summary>
    private DispatchRouter Router(Func<Seen, (int, string)> answer, bool mpc, int trialDaysAgo = 0)
    {
        server = new TlsListener(answer);
        var s = repo.Settings;
        s.Mpc = new MpcSettings { Enabled = mpc, BaseUrl = server.Url + "/taris", TokenUrl = server.Url + "/taris/token", ClientId = "cid", ClientSecret = "geheim", ApiKey = "K1" };
        s.Dispatch = new DispatchSettings { HttpEnabled = !mpc, Name = "Zentrale", Url = server.Url + "/auftrag", BearerToken = "B1" };
        repo.SetSettings(s);
        // This one client accepts only the listener's certificate, and it is handed to the licence
        // service, the router and the MPC client alike.
        var http = server.Client();
        var license = new LicenseService(repo, http, LicenseService.MachineCodeFrom("test-pc"), DateTimeOffset.UtcNow.AddDays(-trialDaysAgo));
        return new DispatchRouter(repo, http, new MpcClient(http, repo), license);
    }

    private Order Stored()
    {
        var order = DispatchAndDialPlanTests.Ride();
        repo.SaveOrder(order);
        return order;
    }

    /// <summary>
    /// Each request becomes "METHOD path Authorization". Header returns "" when the header is
    /// missing, and Trim then drops the trailing space, giving for example "POST /taris/token".
    /// </summary>
    private string[] Seen() => server!.Requests.Select(r => $"{r.Method} {r.Path} {r.Header("Authorization")}".Trim()).ToArray();

    [Fact]
    public async Task MpcRenewsTheTokenAfter401AndStoresTheReceipt()
    {
        int tokens = 0, jobs = 0;
        // Token requests get T1, T2 and so on, counting up per call. The first job request gets
        // 401 and every later one gets 200 with jobDetailID 4711.
        var router = Router(r => r.Path.EndsWith("/token") ? (200, $"{{\"access_token\":\"T{++tokens}\",\"expires_in\":3600}}")
            : ++jobs == 1 ? (401, "{}") : (200, "{\"data\":{\"jobDetailID\":4711}}"), mpc: true);
        var order = Stored();

        // First attempt: token T1 is fetched, the job is refused with 401, the router throws, and
        // the stored order stays a draft.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => router.SubmitAsync(order, CancellationToken.None));
        Assert.Contains("HTTP 401", refused.Message);
        Assert.Equal(OrderState.Entwurf, repo.GetOrder(order.Id)!.State);

        // After the 401 the router fetches a fresh token, T2, before posting again, and the job id
        // 4711 becomes the order's RemoteId.
        var sent = await router.SubmitAsync(order, CancellationToken.None);
        Assert.Equal((OrderState.Angenommen, "4711"), (sent.State, sent.RemoteId));
        Assert.Equal((OrderState.Angenommen, "4711"), (repo.GetOrder(order.Id)!.State, repo.GetOrder(order.Id)!.RemoteId));
        Assert.Contains("Auftrag 4711", sent.Result);
        // T2 was issued with expires_in 3600, so the third order goes out without another token
        // request.
        await router.SubmitAsync(Stored(), CancellationToken.None);   // T2 is reused
        // Five requests in all: two token fetches, the refused job with T1 and two accepted jobs
        // with T2.
        Assert.Equal(["POST /taris/token", "POST /taris/jobs Bearer T1", "POST /taris/token", "POST /taris/jobs Bearer T2", "POST /taris/jobs Bearer T2"], Seen());
        // Index 3 is the first accepted job, sent with T2.
        var job = server!.Requests[3];
        Assert.Equal("K1", job.Header("X-API-Key"));
        // The order id travels as the job's ProviderJobID.
        Assert.Equal(order.Id, JsonDocument.Parse(job.Body).RootElement.GetProperty("Job").GetProperty("ProviderJobID").GetString());
    }

    [Fact]
    public async Task MpcRejectionLeavesTheOrderSendableAgain()
    {
        // Every job is refused with 422 and a message body. The token answer has no expires_in.
        var router = Router(r => r.Path.EndsWith("/token") ? (200, "{\"access_token\":\"T\"}") : (422, "{\"message\":\"Adresse unbekannt\"}"), mpc: true);
        var order = Stored();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => router.SubmitAsync(order, CancellationToken.None));
        Assert.Contains("abgelehnt (HTTP 422: {\"message\":\"Adresse unbekannt\"}", refused.Message);
        Assert.Equal(OrderState.Entwurf, repo.GetOrder(order.Id)!.State);
        await Assert.ThrowsAsync<InvalidOperationException>(() => router.SubmitAsync(order, CancellationToken.None));
        // Three requests: the token is fetched once and the job is posted on both attempts, so the
        // rejected order really went out a second time.
        Assert.Equal(3, server!.Requests.Count);
    }

    [Fact]
    public async Task OwnDispatchAcceptsWithIdempotencyKeyAndJobId()
    {
        // The answer echoes the request's Idempotency-Key as request_id and reports job J-77 with
        // status 201.
        var router = Router(r => (201, $"{{\"accepted\":true,\"request_id\":\"{r.Header("Idempotency-Key")}\",\"job_id\":\"J-77\"}}"), mpc: false);
        var order = Stored();
        var sent = await router.SubmitAsync(order, CancellationToken.None);
        Assert.Equal((OrderState.Angenommen, "J-77"), (repo.GetOrder(order.Id)!.State, repo.GetOrder(order.Id)!.RemoteId));
        Assert.Equal("Zentrale hat angenommen · Auftrag J-77.", sent.Result);
        var request = Assert.Single(server!.Requests);
        // The idempotency key is the order id, and the bearer token comes from DispatchSettings.
        Assert.Equal(("POST /auftrag Bearer B1", order.Id), (Seen()[0], request.Header("Idempotency-Key")));
        Assert.StartsWith("application/json", request.Header("Content-Type"));
        // The body must be exactly DispatchRouter.Payload serialised with Json.Options, in the
        // settings' time zone.
        Assert.Equal(JsonSerializer.Serialize(DispatchRouter.Payload(order, repo.Settings.TimeZone), Json.Options), request.Body);
    }

    [Fact]
    public async Task OwnDispatchRejectionAndUnclearAnswers()
    {
        // One answer per request, in this order: an explicit refusal, a 202 whose body is an array
        // without "accepted", and a 500 with an empty body. A fourth request would find the queue
        // empty.
        var answers = new Queue<(int, string)>([(200, "{\"accepted\":false}"), (202, "[\"ok\"]"), (500, "")]);
        var router = Router(_ => answers.Dequeue(), mpc: false);
        var rejected = await router.SubmitAsync(Stored(), CancellationToken.None);
        // "accepted": false maps to Abgelehnt.
        Assert.Equal(OrderState.Abgelehnt, repo.GetOrder(rejected.Id)!.State);
        var unclear = await router.SubmitAsync(Stored(), CancellationToken.None);   // 2xx without "accepted": true
        Assert.Equal(OrderState.Unklar, repo.GetOrder(unclear.Id)!.State);
        // A 500 also leaves the order Unklar, and the result text tells the user not to send it
        // again.
        var failed = await router.SubmitAsync(Stored(), CancellationToken.None);
        Assert.Equal(OrderState.Unklar, repo.GetOrder(failed.Id)!.State);
        Assert.Contains("nicht erneut senden", failed.Result);
        // an unclear order is never sent again
        await Assert.ThrowsAsync<InvalidOperationException>(() => router.SubmitAsync(repo.GetOrder(unclear.Id)!, CancellationToken.None));
        // Still three requests: the refused resend never reached the listener.
        Assert.Equal(3, server!.Requests.Count);
    }

    [Fact]
    public async Task AfterTheTrialBothModulesAreRefusedWithoutARequest()
    {
        // Trial started 8 days ago, so the licence no longer allows either dispatch module.
        var router = Router(_ => (200, "{\"accepted\":true}"), mpc: false, trialDaysAgo: 8);
        var order = Stored();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => router.SubmitAsync(order, CancellationToken.None));
        // The refusal names the module key, here dispatch-http.
        Assert.Contains("dispatch-http", refused.Message);
        // The same router switches to MPC, because it reads the mode from the repository's
        // settings at submit time.
        var s = repo.Settings; s.Dispatch.HttpEnabled = false; s.Mpc.Enabled = true; repo.SetSettings(s);
        Assert.Contains("dispatch-mpc", (await Assert.ThrowsAsync<InvalidOperationException>(() => router.SubmitAsync(order, CancellationToken.None))).Message);
        // Both refusals happened before any request, and the order is still a draft.
        Assert.Empty(server!.Requests);
        Assert.Equal(OrderState.Entwurf, repo.GetOrder(order.Id)!.State);
    }

    /// <summary>
    /// Answers every digit wait with key 1, refuses transfers and does nothing for audio or hangup.
    /// Its events are declared but never raised.
    /// </summary>
    private sealed class Caller : ICall, ICallAudio
    {
        public event Action<byte[]>? InputPcmu; public event Action<char>? Digit;
        public string Id => "call-9"; string ICall.Caller => "+49 171 234567";
        public Task PlayAsync(Announcement a, CancellationToken ct) => Task.CompletedTask;
        public void ClearDigits() { }
        public Task<char?> WaitDigitAsync(TimeSpan timeout, CancellationToken ct) => Task.FromResult<char?>('1');
        public Task<bool> TransferAsync(string phone, CancellationToken ct) => Task.FromResult(false);
        public Task RunAiAsync(CancellationToken ct) => Task.CompletedTask;
        public void Hangup() { }
        public void QueuePcmu(byte[] data, string itemId = "") { }
        public void FlushAudio() { }
        public Task DrainAsync(CancellationToken ct) => Task.CompletedTask;
        public (string ItemId, int PlayedMs) InterruptPlayback() => ("", 0);
    }

    [Fact]
    public async Task AiBookingAfterKey1SeesTheAnswerAndNeverResendsAnUnclearOrder()
    {
        // A 202 answer without "accepted": true leaves the order Unklar.
        var router = Router(_ => (202, "{\"status\":\"queued\"}"), mpc: false);
        // AutomaticBooking lets the agent submit the ride itself once the caller has confirmed.
        var s = repo.Settings; s.Dispatch.AutomaticBooking = true; repo.SetSettings(s);
        var line = new Caller();
        using var agent = new RealtimeAgent(s, repo, router, line, line, new AssistantSession(s, repo, line, "Anlage 1", "301234"));
        // Pickup two hours from now in the configured time zone, formatted to the minute, keeps
        // the ride in the future.
        var time = Rules.Local(DateTimeOffset.UtcNow, s.TimeZone).AddHours(2).ToString("yyyy-MM-ddTHH:mm");
        // With three dollar signs, single braces stay literal JSON and only {{{time}}} is
        // interpolated.
        using var args = JsonDocument.Parse($$$"""{"name":"Erika Muster","phone":"+49 171 234567","passengers":2,"pickup_time":"{{{time}}}","pickup":{"street":"Hauptstraße","house_number":"5","city":"Musterstadt"},"destination":{"street":"Bahnhofplatz","house_number":"1","city":"Musterstadt"}}""");
        // PrepareAsync is not public, so it is called by reflection and its result is cast back to
        // Task<object>.
        Task<object> Prepare() => (Task<object>)typeof(RealtimeAgent).GetMethod("PrepareAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(agent, [args.RootElement, CancellationToken.None])!;
        Assert.Contains("accepted = False, state = Unklar", (await Prepare()).ToString());
        // The second Prepare reports the stored unclear state instead of submitting again.
        Assert.Contains("state = Unklar", (await Prepare()).ToString());   // the caller asks again: reported, not resent
        Assert.Single(server!.Requests);
        // Exactly one order exists, it is Unklar, and it is marked as confirmed by the caller
        // through key 1.
        Assert.Equal((OrderState.Unklar, true), (Assert.Single(repo.GetOrders()).State, repo.GetOrders()[0].CallerConfirmed));
    }
}
