/*
 * Decides whether licensed modules may run on this machine by checking signed license tokens and a
 * trial period, and stores its state in the repository's license cache. A token has the form
 * DP1.payload.signature: the payload is base64url JSON, signed with ECDSA P-256 over SHA-256.
 * Verify checks the signature, product, machine, issue time and expiry, and Allows, Description,
 * AcceptSignedToken, RetrieveAsync and RefreshAsync all rely on it. Online licenses also need a
 * cache entry that matches the token's hash and has not expired; AcceptSignedToken or RefreshAsync
 * writes it for at most 72 hours. Network calls try the v2 paths before the v1 paths. Without a
 * valid token, Allows falls back to the seven-day trial.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AnrufPilot.Core;

/// <summary>
/// Client für LicenseCenter v2. Der frühere öffentliche v1-Endpunkt
/// ist als Fallback kompatibel, bevorzugt wird aber die neue Geräteprüfung.
/// </summary>
public sealed class LicenseService : ILicenseAccess
{
    /// <summary>
    /// Repository that holds the settings and the license cache; every write to the cache in this
    /// class goes through UpdateData.
    /// </summary>
    private readonly Repository rd;
    private readonly HttpClient re;
    /// <summary>
    /// Machine code that a token's machine field must equal exactly; it is also sent to the server
    /// as both machine and machine_code.
    /// </summary>
    private readonly string rf;
    /// <summary>
    /// Optional install time; InitializeTrial uses it as the trial start unless it lies more than
    /// five minutes in the future.
    /// </summary>
    private readonly DateTimeOffset? rg;
    /// <summary>
    /// Base URLs end with a slash because endpoint names such as health.php are appended directly.
    /// </summary>
    public const string Server = "https://calnorex.example/api/licensecenter/v2/";
    public const string LegacyServer = "https://calnorex.example/api/licensecenter/v1/";
    /// <summary>
    /// Verify drops the lines starting with dashes and base64-decodes the rest into DER bytes.
    /// </summary>
    public const string PublicKey = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEV81bVAvZwv/nblMcjF9w3eIKaqpS\nFoKDZwKaIIgMimPW7Vxgh0/Rq9EhfnOfZdbTfMk5XUZlYi9r0La4JfST5w==\n-----END PUBLIC KEY-----";
    public const int TrialDays = 7;

    public LicenseService(
        Repository repo,
        HttpClient http,
        string machine,
        DateTimeOffset? installedUtc = null)
    {
        rd = repo;
        re = http;
        rf = machine;
        rg = installedUtc;
    }

    public string MachineCode => rf;

    /// <summary>
    /// Does nothing once a trial start is stored. The start is the install time when one is given
    /// and is not more than five minutes ahead; otherwise it is now. Example: installed two days
    /// ago gives a start two days back, so only five trial days remain. The default checks are
    /// repeated inside the update so that values already present when the update runs are kept.
    /// </summary>
    public void InitializeTrial()
    {
        if (rd.GetLicenseCache().TrialStartedUtc != default) return;
        var now = DateTimeOffset.UtcNow;
        var installed = rg;
        var start = installed.HasValue && installed.Value <= now.AddMinutes(5)
            ? installed.Value
            : now;
        rd.UpdateData(d =>
        {
            if (d.LicenseCache.TrialStartedUtc == default)
                d.LicenseCache.TrialStartedUtc = start;
            if (d.LicenseCache.TrialLastSeenUtc == default)
                d.LicenseCache.TrialLastSeenUtc = now;
        });
    }

    /// <summary>
    /// Calls InitializeTrial first so that an unset start never produces the default date plus
    /// seven days. Example: a start on day 0 at 10:00 ends on day 7 at 10:00.
    /// </summary>
    public DateTimeOffset TrialEndsUtc
    {
        get
        {
            InitializeTrial();
            return rd.GetLicenseCache().TrialStartedUtc.AddDays(TrialDays);
        }
    }

    /// <summary>
    /// Start or last-seen times more than five minutes ahead of the clock end the trial, so setting
    /// the clock back after use does not extend it.
    /// </summary>
    public bool TrialActive
    {
        get
        {
            InitializeTrial();
            var cache = rd.GetLicenseCache();
            var now = DateTimeOffset.UtcNow;
            if (cache.TrialStartedUtc == default
                || cache.TrialStartedUtc > now.AddMinutes(5)
                || cache.TrialLastSeenUtc > now.AddMinutes(5))
                return false;
            return now < cache.TrialStartedUtc.AddDays(TrialDays);
        }
    }

    /// <summary>
    /// Rounds up and never shows less than 1 while the trial is active. Example: 2.1 days left
    /// gives 3, and 0.2 days gives 1.
    /// </summary>
    public int TrialDaysRemaining => TrialActive
        ? Math.Max(1, (int)Math.Ceiling((TrialEndsUtc - DateTimeOffset.UtcNow).TotalDays))
        : 0;

    /// <summary>
    /// Moves the last-seen time forward at most once every 30 minutes. TrialActive compares against
    /// it to detect a clock that was set back. RefreshAsync calls it only when no token is stored.
    /// </summary>
    private void TouchTrial()
    {
        InitializeTrial();
        var now = DateTimeOffset.UtcNow;
        var cache = rd.GetLicenseCache();
        if (cache.TrialLastSeenUtc != default &&
            now - cache.TrialLastSeenUtc < TimeSpan.FromMinutes(30))
            return;
        rd.UpdateData(d => d.LicenseCache.TrialLastSeenUtc = now);
    }

    /// <summary>
    /// Hashes a fixed prefix plus the identity and keeps the first 32 uppercase hex characters.
    /// These become eight groups of four after "DP-", a 42-character code.
    /// </summary>
    public static string MachineCodeFrom(string identity)
    {
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("CALNOREX|" + identity))).Substring(0, 32);
        return "DP-" + string.Join("-", Enumerable.Range(0, 8).Select(i => hash.Substring(i * 4, 4)));
    }

    /// <summary>
    /// Turns base64url into standard base64 and pads it to a multiple of four. Example: 22
    /// characters become 24, with two '=' added. Input that is malformed after padding throws
    /// FormatException, which Verify converts.
    /// </summary>
    private static byte[] Decode(string text)
    {
        var normal = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(normal.PadRight((normal.Length + 3) / 4 * 4, '='));
    }

    /// <summary>
    /// Accepts an exact ordinal match on the product name, or either product id found
    /// case-insensitively among the aliases.
    /// </summary>
    private static bool ProductMatches(LicensePayload p)
    {
        if (string.Equals(p.Product, "FL AnrufPilot", StringComparison.Ordinal)) return true;
        return CalnoRexLicenseContract.Aliases.Contains(p.ProductId, StringComparer.OrdinalIgnoreCase) ||
               CalnoRexLicenseContract.Aliases.Contains(p.ProductId2, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the alternative field names into the primary fields only where the primary field is
    /// empty. It changes and returns the same instance. Features is never null afterwards, so
    /// Allows can call Contains on it.
    /// </summary>
    private static LicensePayload Normalize(LicensePayload p)
    {
        if (string.IsNullOrWhiteSpace(p.Id)) p.Id = p.LicenseId;
        if (string.IsNullOrWhiteSpace(p.Machine)) p.Machine = p.MachineCode;
        if (p.Issued == default) p.Issued = p.IssuedAt;
        if (p.Expires is null) p.Expires = p.ValidUntil;
        if (string.IsNullOrWhiteSpace(p.Secret)) p.Secret = p.ActivationSecret;
        if ((p.Features is null || p.Features.Length == 0) &&
            p.Features2 is { Length: > 0 })
            p.Features = p.Features2;
        p.Features ??= [];
        return p;
    }

    /// <summary>
    /// The length cap is checked before parsing. The signature is verified before the payload is
    /// deserialized, so unsigned content is never interpreted. An issue time up to five minutes
    /// ahead is tolerated for clock drift. A null Expires makes the lifted comparison false, so
    /// such a token never expires. Online tokens must carry a secret, because RefreshAsync sends it
    /// as device_key.
    /// </summary>
    public static LicensePayload Verify(
        string token, string machine, string publicKey, DateTimeOffset now)
    {
        if (token.Length > 16_000) throw new InvalidOperationException("Lizenz ist zu groß.");
        try
        {
            var parts = token.Trim().Split('.');
            if (parts.Length is not 3 || parts[0] is not "DP1")
                throw new CryptographicException();
            var message = Decode(parts[1]);
            // net48 has no ImportFromPem: the P-256 key's point is the last 64 bytes of its DER form.
            var der = Convert.FromBase64String(string.Concat(publicKey.Split('\n').Where(l => !l.StartsWith("-----"))));
            if (!VerifyP256(der, message, Decode(parts[2])))
                throw new CryptographicException();
            var raw = JsonSerializer.Deserialize<LicensePayload>(message)
                      ?? throw new CryptographicException();
            var p = Normalize(raw);
            if (!ProductMatches(p) || p.Machine != machine || p.Id.Length == 0 ||
                p.Issued == default || p.Issued > now.AddMinutes(5) ||
                p.Expires <= now)
                throw new CryptographicException();
            if (p.Online && string.IsNullOrWhiteSpace(p.Secret))
                throw new CryptographicException();
            return p;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException
            or ArgumentException)
        {
            throw new InvalidOperationException(
                "Lizenzsignatur, Produkt, Laufzeit oder PC-Zuordnung ist ungültig.");
        }
    }

    /// <summary>
    /// Both paths expect the signature as 64 bytes, r followed by s, not as DER.
    /// </summary>
    private static bool VerifyP256(byte[] der, byte[] message, byte[] signature)
    {
        try { return VerifyWithFramework(der, message, signature); }
        // Mono's ECDsa.Create() throws NotImplementedException: BouncyCastle checks the same
        // SHA-256 r||s signature there.
        catch (NotImplementedException)
        {
            var signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(false, Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(der));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
    }

    private static bool VerifyWithFramework(byte[] der, byte[] message, byte[] signature)
    {
        using var ecdsa = ECDsa.Create();
        // X is the 32 bytes before the final 32, and Y is the final 32 bytes of the DER key.
        ecdsa.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = der.Skip(der.Length - 64).Take(32).ToArray(), Y = der.Skip(der.Length - 32).ToArray() } });
        return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the token. The cache stores this instead of the token, so replacing
    /// the token makes an earlier online confirmation stop matching in Allows.
    /// </summary>
    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Stores only the token's hash. Allows and RefreshAsync read the token from
    /// Settings.License.Token, so that same token must be saved there for the cache entry to match.
    /// The entry lasts 72 hours or until the token expires, whichever comes first. The cache is
    /// replaced as a whole, so the trial fields are copied across first.
    /// </summary>
    public LicensePayload AcceptSignedToken(string token)
    {
        token = token.Trim();
        var now = DateTimeOffset.UtcNow;
        var p = Verify(token, rf, PublicKey, now);
        var until = now.AddHours(72);
        if (p.Expires is { } expires && until > expires) until = expires;
        rd.UpdateData(d =>
        {
            var trialStartedUtc = d.LicenseCache.TrialStartedUtc;
            var trialLastSeenUtc = d.LicenseCache.TrialLastSeenUtc;
            d.LicenseCache = new LicenseCache
            {
                TrialStartedUtc = trialStartedUtc,
                TrialLastSeenUtc = trialLastSeenUtc,
                Active = true,
                TokenHash = Hash(token), VerifiedUtc = now, LastSeenUtc = now,
                UntilUtc = until,
            };
        });
        return p;
    }

    /// <summary>
    /// Any failure, such as a missing, invalid or foreign token, falls back to the trial, which
    /// allows every key in Modules. A valid token that does not list the module returns false
    /// without checking the trial. A LastSeenUtc more than five minutes ahead means the clock went
    /// back. Offline tokens need no cache entry. Feature names are compared case-sensitively.
    /// </summary>
    public bool Allows(string module)
    {
        try
        {
            var token = rd.Settings.License.Token;
            var now = DateTimeOffset.UtcNow;
            var p = Verify(token, rf, PublicKey, now);
            var cache = rd.GetLicenseCache();
            if (cache.LastSeenUtc > now.AddMinutes(5)) return false;
            if (p.Online && (!cache.Active || cache.TokenHash != Hash(token) ||
                             cache.UntilUtc <= now))
                return false;
            return p.Features.Contains(module, StringComparer.Ordinal);
        }
        catch { return TrialActive && Modules.ContainsKey(module); }
    }

    public string Description
    {
        get
        {
            try
            {
                var p = Verify(rd.Settings.License.Token, rf, PublicKey, DateTimeOffset.UtcNow);
                // A token without expiry shows "unbefristet"; the expiry date is shown in local
                // time.
                return $"{p.Customer} · {p.Expires?.ToLocalTime().ToString("dd.MM.yyyy") ?? "unbefristet"}" +
                       (p.Online ? " · LicenseCenter-v2 Onlineprüfung" : "");
            }
            catch
            {
                if (TrialActive)
                    return $"7-Tage-Testversion · noch {TrialDaysRemaining} Tag(e) · endet " +
                           $"{TrialEndsUtc.ToLocalTime():dd.MM.yyyy HH:mm}";
                return "7-Tage-Testversion abgelaufen. Basisbetrieb bleibt sichtbar; lizenzpflichtige Module sind gesperrt.";
            }
        }
    }

    /// <summary>
    /// Returns status and body without throwing on non-success codes; each caller decides what a
    /// status means.
    /// </summary>
    private static async Task<(System.Net.HttpStatusCode StatusCode, string Text)> PostJsonAsync(
        HttpClient http, string url, object body, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync(url, body, ct);
        return (response.StatusCode, await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Returns the first listed property holding a non-blank string. Example:
    /// {"error":"","message":"x"} returns "x". Numbers and blank strings are skipped.
    /// </summary>
    private static string? JsonString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
            if (root.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(value.GetString()))
                return value.GetString();
        return null;
    }

    /// <summary>
    /// Only an explicit false "ok" fails; a missing "ok" or any other value kind passes.
    /// TryGetProperty throws InvalidOperationException when the root is not an object.
    /// </summary>
    private static bool JsonOk(JsonElement root) =>
        !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.False;

    /// <summary>
    /// Falls back to the raw body, cut to 300 characters plus an ellipsis, when it is not JSON or
    /// its root is not an object.
    /// </summary>
    private static string ServerError(string text)
    {
        try
        {
            using var json = JsonDocument.Parse(text);
            return JsonString(json.RootElement, "error", "message") ??
                   "Lizenzserver hat die Anfrage abgelehnt.";
        }
        catch { return text.Length > 300 ? text[..300] + "…" : text; }
    }

    /// <summary>
    /// Returns on the first health endpoint that answers with success. A success body that is not
    /// JSON still counts as reachable. The version label defaults to the base that answered. Only
    /// when both bases fail is the last error reported.
    /// </summary>
    public async Task<string> CheckServerAsync(CancellationToken ct)
    {
        Exception? lastError = null;
        foreach (var baseUrl in new[] { Server, LegacyServer })
        {
            try
            {
                using var r = await re.GetAsync(baseUrl + "health.php", ct);
                var text = await r.Content.ReadAsStringAsync(ct);
                if (!r.IsSuccessStatusCode)
                {
                    lastError = new InvalidOperationException($"HTTP {(int)r.StatusCode}");
                    continue;
                }
                try
                {
                    using var json = JsonDocument.Parse(text);
                    var root = json.RootElement;
                    var version = JsonString(root, "version", "api_version") ??
                                  (baseUrl == Server ? "v2" : "v1");
                    var database = JsonString(root, "database") ?? "online";
                    return $"CALNOREX LicenseCenter {version} erreichbar · {database}";
                }
                catch
                {
                    return "CALNOREX LicenseCenter erreichbar · " +
                           (baseUrl == Server ? "v2" : "v1");
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                lastError = ex;
            }
        }
        throw new InvalidOperationException(
            "CALNOREX LicenseCenter nicht erreichbar: " + (lastError?.Message ?? "unbekannter Fehler"));
    }

    /// <summary>
    /// Needs at least five characters and an '@'. Each endpoint is tried in order and every failure
    /// is added to the details. A token is returned only after Verify accepts it for this machine;
    /// otherwise the next endpoint is tried. The token is not stored here.
    /// </summary>
    public async Task<string> RetrieveAsync(string email, CancellationToken ct)
    {
        email = email.Trim();
        if (email.Length < 5 || !email.Contains('@'))
            throw new InvalidOperationException("Bitte die E-Mail des Lizenznehmers eintragen.");
        var body = new { shop = "anrufpilot", category = "anrufpilot", email, machine = rf, machine_code = rf };
        var attempts = new List<string>();
        foreach (var endpoint in new[]
        {
            Server + "retrieve.php",
            LegacyServer + "universal/retrieve.php",
            LegacyServer + "retrieve.php",
        })
        {
            try
            {
                var (status, text) = await PostJsonAsync(re, endpoint, body, ct);
                if ((int)status is < 200 or >= 300)
                {
                    attempts.Add($"{endpoint} → HTTP {(int)status} · {ServerError(text)}");
                    continue;
                }
                using var json = JsonDocument.Parse(text);
                if (!JsonOk(json.RootElement))
                {
                    attempts.Add($"{endpoint} → {ServerError(text)}");
                    continue;
                }
                var token = JsonString(json.RootElement, "license", "signed_license", "token", "license_token");
                if (string.IsNullOrWhiteSpace(token))
                {
                    attempts.Add($"{endpoint} → Antwort enthält keine signierte Lizenz.");
                    continue;
                }
                Verify(token, rf, PublicKey, DateTimeOffset.UtcNow);
                return token;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
                JsonException or InvalidOperationException)
            {
                attempts.Add($"{endpoint} → {ex.Message}");
            }
        }
        throw new InvalidOperationException(
            "Keine passende Online-Lizenz gefunden. Geprüft wurden LicenseCenter v2 sowie die " +
            "kompatiblen v1-Pfade. Details: " + string.Join(" | ", attempts));
    }

    /// <summary>
    /// With no token stored, only the trial's last-seen time is updated. Offline tokens just
    /// refresh LastSeenUtc.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        var token = rd.Settings.License.Token;
        if (token.Length == 0)
        {
            TouchTrial();
            return;
        }
        var now = DateTimeOffset.UtcNow;
        var p = Verify(token, rf, PublicKey, now);
        if (!p.Online)
        {
            rd.UpdateData(d => d.LicenseCache.LastSeenUtc = now);
            return;
        }
        var body = new { shop = "anrufpilot", category = "anrufpilot", license_id = p.Id, machine = rf, machine_code = rf, device_key = p.Secret };
        var statusUrl = Server + "status.php";
        var previousStatusUrl = LegacyServer + "universal/status.php";
        var previousActivationUrl = LegacyServer + "status.php";
        // The fallbacks run only on non-2xx codes, so a 403 from v2 still tries v1; only the last
        // response decides. The final v1 path gets a smaller body.
        var result = await PostJsonAsync(re, statusUrl, body, ct);
        if (result.StatusCode is < System.Net.HttpStatusCode.OK or >= System.Net.HttpStatusCode.MultipleChoices)
            result = await PostJsonAsync(re, previousStatusUrl, body, ct);
        if (result.StatusCode is < System.Net.HttpStatusCode.OK or >= System.Net.HttpStatusCode.MultipleChoices)
            result = await PostJsonAsync(re, previousActivationUrl, new { license_id = p.Id, machine = rf, device_key = p.Secret }, ct);
        // Only a 403 or 404 deactivates the cache; other failures leave it alone, so Allows keeps
        // accepting until UntilUtc.
        if (result.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
        {
            rd.UpdateData(d => d.LicenseCache.Active = false);
            throw new InvalidOperationException("Lizenz wurde gesperrt oder nicht gefunden.");
        }
        if (result.StatusCode is < System.Net.HttpStatusCode.OK or >= System.Net.HttpStatusCode.MultipleChoices)
            throw new InvalidOperationException("Lizenzserver derzeit nicht erreichbar. Eine bestätigte Online-Lizenz bleibt höchstens 72 Stunden verfügbar.");
        using var json = JsonDocument.Parse(result.Text);
        var root = json.RootElement;
        // A missing status counts as active; a string status other than "active" deactivates the
        // cache.
        if (!JsonOk(root) ||
            (root.TryGetProperty("status", out var st) &&
             st.ValueKind == JsonValueKind.String &&
             !string.Equals(st.GetString(), "active", StringComparison.OrdinalIgnoreCase)))
        {
            rd.UpdateData(d => d.LicenseCache.Active = false);
            throw new InvalidOperationException("Lizenz ist nicht aktiv.");
        }
        // Example: a server valid_until 30 days out is capped at now plus 72 hours, and a token
        // expiring in 10 hours caps it at that expiry. An unparsable value keeps the 72-hour
        // default.
        var until = now.AddHours(72);
        if (root.TryGetProperty("valid_until", out var u) &&
            u.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(u.GetString(), out var parsedUntil))
            until = parsedUntil;
        if (until > now.AddHours(72)) until = now.AddHours(72);
        if (p.Expires is { } expires && until > expires) until = expires;
        // The trial fields are preserved, as in AcceptSignedToken.
        rd.UpdateData(d =>
        {
            var trialStartedUtc = d.LicenseCache.TrialStartedUtc;
            var trialLastSeenUtc = d.LicenseCache.TrialLastSeenUtc;
            d.LicenseCache = new LicenseCache
            {
                TrialStartedUtc = trialStartedUtc,
                TrialLastSeenUtc = trialLastSeenUtc,
                Active = true,
                TokenHash = Hash(token), VerifiedUtc = now, LastSeenUtc = now,
                UntilUtc = until,
            };
        });
    }

    /// <summary>
    /// Keys are the module ids that Allows checks, and the values are display names. During the
    /// trial every key listed here is allowed.
    /// </summary>
    public static readonly Dictionary<string, string> Modules = new()
    {
        ["ai-local"] = "KI-Gespräche lokal",
        ["ai-cloud"] = "KI-Gespräche OpenAI",
        ["dispatch-mpc"] = "MPC / TARIS",
        ["dispatch-http"] = "Eigene Dispatch-Schnittstelle",
        ["multi-call"] = "Mehrere gleichzeitige Anrufe",
    };
}
