/*
 * Builds LicenseService on TempFolder repositories, with a fixed machine code from MachineCodeFrom
 * and install dates set relative to now. The first test follows the trial from its stored start to
 * its expiry. The second gives Verify malformed strings and a token with a non-matching signature.
 * It then checks that a service holding that token grants nothing and leaves the cache inactive.
 */
using System.Text;
using AnrufPilot.Core;
using Xunit;

namespace AnrufPilot.Tests.Core;

// Trial and token checks of LicenseService; the licence server is never reached.
public class LicenseServiceTests
{
    private static readonly string Machine = LicenseService.MachineCodeFrom("test-pc");

    [Fact]
    public void TrialStartsAtInstallAndEndsAfterSevenDays()
    {
        using var folder = new TempFolder();
        var repo = folder.Repository();
        // Installed 2.5 days ago, 4.5 days of the seven remain, and TrialDaysRemaining reports 5,
        // so the partial day counts as a whole one.
        var license = new LicenseService(repo, new HttpClient(), Machine, DateTimeOffset.UtcNow.AddDays(-2.5));
        Assert.Equal((true, 5), (license.TrialActive, license.TrialDaysRemaining));
        Assert.True(license.Allows("ai-local"));
        // An unknown feature name is refused by Allows, and Require throws for it.
        Assert.False(license.Allows("unbekannt"));
        Assert.Throws<InvalidOperationException>(() => license.Require("unbekannt"));
        // The start is stored once; a later install date cannot restart the trial.
        var started = repo.GetLicenseCache().TrialStartedUtc;
        // A second service with today's install date reads the stored start, so its trial still
        // ends seven days after the first start.
        Assert.Equal(started, new LicenseService(repo, new HttpClient(), Machine, DateTimeOffset.UtcNow).TrialEndsUtc.AddDays(-7));

        using var expiredFolder = new TempFolder();
        // A separate folder keeps the stored start from the first part out of this check; an
        // install eight days ago is past the seven-day trial.
        var expired = new LicenseService(expiredFolder.Repository(), new HttpClient(), Machine, DateTimeOffset.UtcNow.AddDays(-8));
        Assert.Equal((false, 0), (expired.TrialActive, expired.TrialDaysRemaining));
        Assert.False(expired.Allows("ai-local"));
        Assert.StartsWith("7-Tage-Testversion abgelaufen", expired.Description);
        // An install date in the future starts the trial now.
        using var futureFolder = new TempFolder();
        Assert.Equal(7, new LicenseService(futureFolder.Repository(), new HttpClient(), Machine, DateTimeOffset.UtcNow.AddDays(30)).TrialDaysRemaining);
    }

    [Fact]
    public void MalformedOrForeignTokensAreRefused()
    {
        // Base64url without padding.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The payload is well-formed and names this machine, so only the signature is wrong.
        var payload = B64($"{{\"p\":\"FL AnrufPilot\",\"id\":\"L1\",\"m\":\"{Machine}\",\"i\":\"2025-01-01T00:00:00Z\",\"f\":[\"ai-cloud\"]}}");
        var now = DateTimeOffset.UtcNow;
        // Empty input, a single part, a wrong prefix, a payload that will not decode and an input
        // of 16,001 characters are all refused with InvalidOperationException.
        foreach (var bad in new[] { "", "DP1.abc", "XX1." + payload + "." + B64("sig"), "DP1.%%%." + payload, new string('a', 16_001) })
            Assert.Throws<InvalidOperationException>(() => LicenseService.Verify(bad, Machine, LicenseService.PublicKey, now));
        // A well-formed token with a signature that is not the maker's is refused (the exception type
        // depends on the platform's ECDsa).
        Assert.ThrowsAny<Exception>(() => LicenseService.Verify("DP1." + payload + "." + B64(new string('x', 64)), Machine, LicenseService.PublicKey, now));
        using var folder = new TempFolder();
        var repo = folder.Repository();
        var s = repo.Settings; s.License.Token = "DP1." + payload + "." + B64(new string('x', 64)); repo.SetSettings(s);
        // An install thirty days ago means the trial is over, so ai-cloud could only come from the
        // token.
        var license = new LicenseService(repo, new HttpClient(), Machine, now.AddDays(-30));
        Assert.False(license.Allows("ai-cloud"));
        Assert.ThrowsAny<Exception>(() => license.AcceptSignedToken(s.License.Token));
        // The refused token leaves the cached licence inactive.
        Assert.False(repo.GetLicenseCache().Active);
    }
}
