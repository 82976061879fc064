/*
 * Tests LicenseService.Verify and the trial and licence-server paths using a P-256 key pair
 * generated with BouncyCastle. TestKey signs a JSON payload and wraps it as "DP1.", the payload
 * and the signature, each in unpadded base64url. Payload builds that JSON from a machine code, an
 * issue time and an optional expiry. Refused asserts the single combined refusal message Verify
 * gives for every kind of failure. The Server handler records the URLs it is asked for and answers
 * them in memory.
 */
using System.Net;
using System.Text;
using AnrufPilot.Core;
using AnrufPilot.Tests.Core;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace AnrufPilot.Tests.Licence;

// Signature, binding and clock rules of LicenseService.Verify with a key pair made here; the product's
// key accepts none of these tokens and the licence server is never reached.
public class LicenceVerifyTests
{
    /// <summary>
    /// Tokens are built for this machine code, and Verify is given the same code.
    /// </summary>
    private static readonly string Machine = LicenseService.MachineCodeFrom("test-pc");
    /// <summary>
    /// Captured once, so payload times and every Verify call measure against the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private sealed class TestKey
    {
        private readonly ECPrivateKeyParameters priv;
        public readonly string PublicPem;
        public TestKey()
        {
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
            var pair = gen.GenerateKeyPair();
            priv = (ECPrivateKeyParameters)pair.Private;
            // PEM text around the DER SubjectPublicKeyInfo, on three lines.
            PublicPem = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded()) + "\n-----END PUBLIC KEY-----";
        }
        public string Sign(byte[] payload)
        {
            // PLAIN-ECDSA produces the raw r and s values concatenated, 64 bytes for P-256, rather
            // than a DER sequence.
            var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(true, priv);
            signer.BlockUpdate(payload, 0, payload.Length);
            return B64(signer.GenerateSignature());
        }
        /// <summary>
        /// The signature covers the JSON bytes themselves, not their base64url text.
        /// </summary>
        public string Token(string json) => "DP1." + B64(Encoding.UTF8.GetBytes(json)) + "." + Sign(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// base64url: no padding, with '-' and '_' in place of '+' and '/'.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Times use the round-trip "O" format. With no expiry the "e" field is left out entirely.
    /// </summary>
    private static string Payload(string machine, DateTimeOffset issued, DateTimeOffset? expires) =>
        $"{{\"p\":\"FL AnrufPilot\",\"id\":\"L-7\",\"c\":\"Test GmbH\",\"m\":\"{machine}\",\"i\":\"{issued:O}\"" +
        (expires is { } e ? $",\"e\":\"{e:O}\"" : "") + ",\"f\":[\"ai-local\",\"multi-call\"]}";

    private static void Refused(string token, string publicKey) =>
        Assert.Equal("Lizenzsignatur, Produkt, Laufzeit oder PC-Zuordnung ist ungültig.",
            Assert.Throws<InvalidOperationException>(() => LicenseService.Verify(token, Machine, publicKey, Now)).Message);

    [Fact]
    public void SignedTokenIsAcceptedOnlyUnchangedForThisMachineAndInTime()
    {
        var key = new TestKey();
        // Issued a day ago and expiring in 30 days, so it is accepted.
        var token = key.Token(Payload(Machine, Now.AddDays(-1), Now.AddDays(30)));
        var p = LicenseService.Verify(token, Machine, key.PublicPem, Now);
        Assert.Equal(("L-7", "Test GmbH", "ai-local,multi-call"), (p.Id, p.Customer, string.Join(",", p.Features)));

        var parts = token.Split('.');
        var otherPayload = B64(Encoding.UTF8.GetBytes(Payload(Machine, Now.AddDays(-1), Now.AddDays(3000))));
        // A payload with a much later expiry under the old signature is refused.
        Refused("DP1." + otherPayload + "." + parts[2], key.PublicPem);
        // Restores base64 characters and pads to a multiple of four: a 64-byte signature is 86
        // characters, and (86 + 3) / 4 * 4 = 88.
        var sig = Convert.FromBase64String(parts[2].Replace('-', '+').Replace('_', '/').PadRight((parts[2].Length + 3) / 4 * 4, '='));
        // Flipping one bit of the signature is enough to be refused.
        sig[10] ^= 1;
        Refused(parts[0] + "." + parts[1] + "." + B64(sig), key.PublicPem);
        // Signed correctly, but for another machine's code.
        Refused(key.Token(Payload(LicenseService.MachineCodeFrom("other-pc"), Now.AddDays(-1), null)), key.PublicPem);
        // Expired a day before Now.
        Refused(key.Token(Payload(Machine, Now.AddDays(-40), Now.AddDays(-1))), key.PublicPem);
        // Another signer's key, and the product's own key, refuse the token.
        Refused(token, new TestKey().PublicPem);
        Refused(token, LicenseService.PublicKey);
    }

    [Fact]
    public void TokenIssuedAheadOfTheClockIsRefused()
    {
        var key = new TestKey();
        // Issued 4 minutes ahead is accepted and 10 minutes ahead is refused, so the allowed lead
        // lies between them.
        Assert.NotNull(LicenseService.Verify(key.Token(Payload(Machine, Now.AddMinutes(4), null)), Machine, key.PublicPem, Now));
        Refused(key.Token(Payload(Machine, Now.AddMinutes(10), null)), key.PublicPem);
    }

    [Fact]
    public void ClockSetBackEndsTheTrialAndClosesEveryModule()
    {
        using var folder = new TempFolder();
        var repo = folder.Repository();
        // Trial started a day ago, so every module is allowed at first.
        var license = new LicenseService(repo, new HttpClient(), Machine, Now.AddDays(-1));
        Assert.All(LicenseService.Modules.Keys, m => Assert.True(license.Allows(m)));
        // A last-seen time two hours after Now looks as if the clock was set back, which ends the
        // trial.
        repo.UpdateData(d => d.LicenseCache.TrialLastSeenUtc = Now.AddHours(2));
        Assert.False(license.TrialActive);
        Assert.All(LicenseService.Modules.Keys, m => Assert.False(license.Allows(m)));
        Assert.StartsWith("7-Tage-Testversion abgelaufen", license.Description);
    }

    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<string> Asked = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Asked.Add(r.RequestUri!.AbsoluteUri);
            return Task.FromResult(answer(r));
        }
    }

    [Fact]
    public async Task ServerPathsEndInRefusalWithoutProductSignature()
    {
        using var folder = new TempFolder();
        var repo = folder.Repository();
        // A server answering with a token signed by another key: retrieve refuses it at every endpoint.
        var forged = new TestKey().Token(Payload(Machine, Now.AddDays(-1), null));
        // Every endpoint returns the same token, valid in form but signed by a foreign key.
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"ok\":true,\"license\":\"" + forged + "\"}") });
        var license = new LicenseService(repo, new HttpClient(server), Machine, Now);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => license.RetrieveAsync("kunde@example.org", CancellationToken.None));
        Assert.StartsWith("Keine passende Online-Lizenz gefunden.", ex.Message);
        // Three endpoints are tried before retrieval gives up.
        Assert.Equal(3, server.Asked.Count);
        // An unreachable server: the check names it, and the trial stays the only unlock.
        var down = new LicenseService(repo, new HttpClient(new Server(_ => throw new HttpRequestException("Verbindung abgelehnt"))), Machine, Now);
        Assert.Equal("CALNOREX LicenseCenter nicht erreichbar: Verbindung abgelehnt",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => down.CheckServerAsync(CancellationToken.None))).Message);
        // The trial starts at Now, so the description still shows all 7 days.
        Assert.Contains("7-Tage-Testversion · noch 7 Tag(e)", down.Description);
    }
}
