/*
 * Checks helpers of the core library: CtiDialPlan number forms, CtiPairingCode, Order validation
 * and summary, and MpcClient's receipt parsing and profile import. Only the last test uses a
 * repository and HTTP. A TempFolder repository holds the MPC settings and an order, and Answers
 * stands in for the network by building each response from the request in-process. Ride supplies a
 * complete order and is internal so other tests can start from it.
 */
using System.Net;
using System.Text;
using AnrufPilot.Core;
using Xunit;

namespace AnrufPilot.Tests.Core;

// Dial plan, pairing codes, order rules and the MPC client (HTTP answered in-process by a handler).
public class DispatchAndDialPlanTests
{
    [Fact]
    public void DialPlanNormalizesCountryCodesPrefixesAndUris()
    {
        // "+49 (0)30 123" and a sip URI with 0049 both reduce to the national 030123, while a +43
        // number keeps its country code.
        Assert.Equal("030123", CtiDialPlan.Normalize("+49 (0)30 123"));
        Assert.Equal("030123", CtiDialPlan.Normalize("sip:004930123@fritz.box;user=phone"));
        Assert.Equal("+4312345", CtiDialPlan.Normalize("+43 12345"));
        // With the extra arguments 1 and "00", the national number is returned with 00 in front.
        Assert.Equal("0030123", CtiDialPlan.Normalize("030123", 1, "00"));
        Assert.Equal("+4312345", CtiDialPlan.Normalize("+43 12345", 0, "0"));   // international numbers get no trunk 0
        // Two digits checked against 5 yield an empty result.
        Assert.Equal("", CtiDialPlan.Normalize("12", 5));
        // LookupKey reduces tel: and 0049 spellings to the same key that Normalize gives, so one
        // caller written in different ways maps to one key.
        Assert.Equal("030123", CtiDialPlan.LookupKey("tel:+49 30-123"));
        Assert.Equal("030123", CtiDialPlan.LookupKey("0049 30 123"));
        Assert.Equal("4930123", CtiDialPlan.LookupKey("4930123"));               // no plus: not a country code
        // NormalizePhone in AssistantSession must agree with LookupKey for the same number written
        // nationally and internationally.
        Assert.Equal(CtiDialPlan.LookupKey("+49301234567"), AssistantSession.NormalizePhone("0301234567"));
    }

    [Fact]
    public void PairingCodeRoundTripsAndRejectsDamagedCodes()
    {
        // A 48-character token parses, while the four-character token below is refused.
        var token = new string('a', 48);
        var code = CtiPairingCode.Create(new CtiClientAccount { Name = "Empfang", Token = token });
        Assert.StartsWith("FLCTI1-", code);
        Assert.Equal(("Empfang", token), CtiPairingCode.Parse(code));
        Assert.Throws<InvalidOperationException>(() => CtiPairingCode.Parse(CtiPairingCode.Create(new CtiClientAccount { Name = "Empfang", Token = "kurz" })));
        // A code with its last four characters removed and a code with a changed version prefix
        // are both refused.
        Assert.Throws<InvalidOperationException>(() => CtiPairingCode.Parse(code[..^4]));
        Assert.Throws<InvalidOperationException>(() => CtiPairingCode.Parse("FLCTI2-" + code[7..]));
    }

    internal static Order Ride() => new()
    {
        Name = "Erika Muster", Phone = "+49 171 234567", Passengers = 2,
        Pickup = new() { Street = "Hauptstraße", Number = "5", Zip = "12345", City = "Musterstadt" },
        Destination = new() { Street = "Bahnhofplatz", Number = "1", City = "Musterstadt" },
    };

    [Fact]
    public void OrderValidateNamesEveryMissingPart()
    {
        // A complete ride validates with no messages, and its summary joins start and destination
        // with "nach".
        Assert.Empty(Ride().Validate());
        Assert.Contains("Hauptstraße 5, 12345 Musterstadt nach Bahnhofplatz 1, Musterstadt", Ride().Summary);
        // Each field is broken once: a one-letter name padded with spaces, a four-digit phone,
        // both addresses missing, nine passengers and a 1501-character note.
        var broken = new Order { Name = " E ", Phone = "1234", Passengers = 9, Note = new string('x', 1501) };
        // Validate returns the messages in field order, and the address message appears twice.
        Assert.Equal(["Name fehlt.", "Rückrufnummer fehlt oder ist ungültig.", "Straße, Hausnummer und Ort für Start und Ziel vollständig angeben.",
            "Straße, Hausnummer und Ort für Start und Ziel vollständig angeben.", "Personenzahl muss zwischen 1 und 8 liegen.", "Notiz ist zu lang."], broken.Validate());
        // Zero passengers fails the same range check as nine.
        Assert.Contains("Personenzahl muss zwischen 1 und 8 liegen.", new Order { Passengers = 0 }.Validate());
    }

    [Fact]
    public void ReceiptFindsTheOrderNumberOrNothing()
    {
        // Receipt accepts a top-level jobDetailID, a nested data.jobDetail.id given as a string,
        // or a bare true, which yields a word in place of a number.
        Assert.Equal("4711", MpcClient.Receipt("{\"jobDetailID\":4711}"));
        Assert.Equal("88", MpcClient.Receipt("{\"data\":{\"jobDetail\":{\"id\":\"88\"}}}"));
        Assert.Equal("bestätigt", MpcClient.Receipt("true"));
        // success false wins over an id, an id of 0 counts as none even when a JobID is present,
        // and text that is not JSON gives null rather than throwing.
        Assert.Null(MpcClient.Receipt("{\"success\":false,\"id\":5}"));
        Assert.Null(MpcClient.Receipt("{\"id\":0,\"JobID\":7}"));
        Assert.Null(MpcClient.Receipt("kein json"));
    }

    [Fact]
    public void ImportProfileReadsNestedSecretAndKeyFromUrl()
    {
        // The credentials sit inside the secret field as a JSON string, and the API key is the
        // URL-decoded key parameter of the order URL.
        var c = MpcClient.ImportProfile("{\"url\":\"https://mpc.example/taris/passenger/jobs?x=1&key=ab%2Bc\",\"secret\":\"{\\\"client_id\\\":\\\"id1\\\",\\\"client_secret\\\":\\\"s1\\\",\\\"clientID\\\":\\\"7\\\"}\"}");
        // The base URL is the order URL without /jobs and its query, and the token URL is the base
        // plus /token.
        Assert.Equal(("https://mpc.example/taris/passenger", "https://mpc.example/taris/passenger/token", "https://mpc.example/taris/passenger/jobs"), (c.BaseUrl, c.TokenUrl, c.OrderUrl));
        Assert.Equal(("id1", "s1", "ab+c", "7"), (c.ClientId, c.ClientSecret, c.ApiKey, c.TenantId));
        var flat = MpcClient.ImportProfile("{\"client_id\":\"a\",\"client_secret\":\"b\",\"base_url\":\"https://m.example/p/\",\"token_url\":\"https://t.example/x\"}");
        // A flat profile loses its trailing slash, keeps an explicit token URL and gets tenant 1
        // when none is given.
        Assert.Equal(("https://m.example/p", "https://t.example/x", "1"), (flat.BaseUrl, flat.TokenUrl, flat.TenantId));
    }

    private sealed class Answers(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Every request is answered synchronously by the test's function, and no connection is
        /// opened.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer(request));
    }

    private static HttpResponseMessage Json(HttpStatusCode code, string json) => new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task SubmitWithoutAReceiptLeavesTheOrderUnclear()
    {
        using var folder = new TempFolder();
        var repo = folder.Repository();
        var s = repo.Settings;
        s.Mpc = new MpcSettings { Enabled = true, BaseUrl = "https://mpc.invalid/p", TokenUrl = "https://mpc.invalid/p/token", ClientId = "c", ClientSecret = "x", ApiKey = "k" };
        repo.SetSettings(s);
        // The accepted answer with its receipt goes through the router in Dispatch/DispatchTests.
        var handler = new Answers(r => Json(HttpStatusCode.OK, r.RequestUri!.AbsolutePath.EndsWith("/token") ? "{\"access_token\":\"T1\",\"expires_in\":600}" : "{\"ok\":true}"));
        var order = Ride(); order.State = OrderState.Bereit; repo.SaveOrder(order);
        var unclear = await new MpcClient(new HttpClient(handler), repo).SubmitAsync(order, CancellationToken.None);
        // Without a receipt, the order is Unklar with no remote id, both in the returned order and
        // in the repository.
        Assert.Equal((OrderState.Unklar, ""), (unclear.State, unclear.RemoteId));
        Assert.Equal(OrderState.Unklar, repo.GetOrder(order.Id)!.State);
    }
}
