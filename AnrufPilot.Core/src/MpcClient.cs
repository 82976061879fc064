/*
 * Books orders directly with the central dispatch over HTTPS. SubmitAsync validates the settings
 * and gets a client-credentials token through TokenAsync. It then posts the body built by Payload
 * with bearer and API-key headers, turns the answer into a receipt via Receipt, and saves the
 * resulting state on the stored order. The token, its expiry and the profile it was issued for are
 * shared fields, so one single-slot semaphore serialises login checks and submissions.
 * ImportProfile separately turns a JSON connection profile into MpcSettings.
 */
namespace AnrufPilot.Core;

using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Direkte Buchung bei der Zentrale über HTTPS-REST. Die Anmeldung erfolgt mit einem
/// Client-Credentials-Token, jeder Auftrag trägt zusätzlich den API-Schlüssel.
///
/// Die Zeitfelder des Auftragskörpers stehen in lokaler Zeit im Format yyyy-MM-ddTHH:mm:ss.
/// </summary>
public sealed class MpcClient : IDispatch {
    HttpClient http; Repository repository;
    /// <summary>serialisiert Token-Erneuerung und Absendung</summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cached bearer token and its absolute UTC expiry; reused only while tokenProfile still
    /// matches the current settings.
    /// </summary>
    string token = ""; DateTimeOffset expires;
    /// <summary>
    /// Token URL, client id and secret the cached token was issued for. Clearing it forces a fresh
    /// login on the next call, as after a 401.
    /// </summary>
    string tokenProfile = "";

    public MpcClient(HttpClient http, Repository repository) { this.http = http; this.repository = repository; }

    public bool Enabled => repository.Settings.Mpc.Enabled;
    public bool Automatic => repository.Settings.Mpc.AutomaticBooking;

    /// <summary>
    /// Runs before every request and throws for relative, unparsable or non-https addresses, so no
    /// credentials or orders are sent over plain HTTP.
    /// </summary>
    static void Https(string url) {
        if(!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https")
            throw new InvalidOperationException("MPC benötigt eine HTTPS-Adresse.");
    }

    /// <summary>Auftragskörper für die Zentrale.</summary>
    public static object Payload(Order o, MpcSettings c) {
        // The street goes into Addition1 and the house number into Addition2 while Street stays
        // empty, and the country is fixed.
        object Addr(Address a) => new { Street= "", PostalCode=a.Zip, City=a.City, Addition1=a.Street, Addition2=a.Number, Country="D" };
        // Remark starts with the passenger count; Trim drops the trailing space when Note is
        // empty, e.g. 3 passengers and no note give "3 Personen.". Destination time is pickup plus
        // DurationMinutes, e.g. 10:00 and 30 give 10:30:00 and Duration "00:30:00".
        return new { Job = new { PhoneNumber=o.Phone, MobileNumber="", Name1=o.Name, Name2=o.Name, Name3=o.Name, Name4=o.Name,
            Remark=$"{o.Passengers} Personen. {o.Note}".Trim(), CustomerExternalID="FL AnrufPilot · Telefonbestellung",
            ProviderJobID=o.Id, JobDetailTypeID=c.Payment, JobDetailTypeName=c.PaymentName,
            Duration=TimeSpan.FromMinutes(c.DurationMinutes).ToString(@"hh\:mm\:ss"),
            Leave=new { Time=o.PickupLocal.ToString("yyyy-MM-ddTHH:mm:ss"), Address=Addr(o.Pickup),
                prebookMinutes=c.LeadMinutes, realPrebookMinutes=c.LeadMinutes },
            Destination=new { Time=o.PickupLocal.AddMinutes(c.DurationMinutes).ToString("yyyy-MM-ddTHH:mm:ss"), Address=Addr(o.Destination) },
            Vehicles=Array.Empty<object>(), clientID=c.TenantId, prebookMinutes=c.LeadMinutes,
            realPrebookMinutes=c.LeadMinutes, TimeIndication="", UrgencyIndication="" } };
    }

    /// <summary>
    /// Callers must hold gate, since this reads and writes the shared token fields.
    /// </summary>
    async Task<string> TokenAsync(MpcSettings c, CancellationToken ct) {
        Https(c.TokenUrl);
        var profile = c.TokenUrl + "|" + c.ClientId + "|" + c.ClientSecret;
        // Reuses the token only if URL, id and secret are unchanged and it stays valid at least 60
        // more seconds, e.g. expires_in 3600 allows reuse for about 59 minutes.
        if(profile == tokenProfile && expires > DateTimeOffset.UtcNow.AddSeconds(60)) return token;
        if(string.IsNullOrWhiteSpace(c.ClientId) || string.IsNullOrWhiteSpace(c.ClientSecret))
            throw new InvalidOperationException("MPC Client-ID und Secret fehlen.");
        using var req = new HttpRequestMessage(HttpMethod.Post, c.TokenUrl) {
            Content = new StringContent(JsonSerializer.Serialize(new {
                grant_type = "client_credentials", client_id = c.ClientId, client_secret = c.ClientSecret}),
                Encoding.UTF8, "application/json") };
        using var res = await http.SendAsync(req, ct);
        if(!res.IsSuccessStatusCode) throw new InvalidOperationException($"MPC-Anmeldung fehlgeschlagen (HTTP {(int)res.StatusCode}).");
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        token = doc.RootElement.GetProperty("access_token").GetString() ?? throw new InvalidOperationException("MPC-Token fehlt.");
        // A missing or non-integer expires_in falls back to 3600 seconds.
        expires = DateTimeOffset.UtcNow.AddSeconds(doc.RootElement.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var v) ? v : 3600);
        tokenProfile = profile;
        return token;
    }

    /// <summary>Anmeldung mit den gespeicherten Zugangsdaten prüfen.</summary>
    public async Task CheckLoginAsync(CancellationToken ct) {
        // Goes through the same cache, so with a still-valid token the check passes without
        // contacting the server.
        await gate.WaitAsync(ct);
        try { await TokenAsync(repository.Settings.Mpc, ct); } finally { gate.Release(); }
    }

    public async Task<Order> SubmitAsync(Order order, CancellationToken ct) {
        // The whole submission holds gate, so the token refresh and the 401 reset never interleave
        // with another submission.
        await gate.WaitAsync(ct);
        try {
            var c = repository.Settings.Mpc;
            Https(c.OrderUrl);
            // Checked before logging in, so a missing key fails without a token request.
            if(c.ApiKey.Length == 0) throw new InvalidOperationException("MPC API-Taste fehlt.");
            var tok = await TokenAsync(c, ct);
            using var request = new HttpRequestMessage(HttpMethod.Post, c.OrderUrl) {
                Headers = { { "Authorization", "Bearer " + tok }, { "X-API-Key", c.ApiKey } },
                Content = new StringContent(JsonSerializer.Serialize(Payload(order, c)), Encoding.UTF8, "application/json") };
            using var result = await http.SendAsync(request, ct);
            var body = await result.Content.ReadAsStringAsync(ct);
            if(result.StatusCode == HttpStatusCode.Unauthorized) tokenProfile = "";   // Token ungültig: neu holen
            // A rejected order throws with the response body in the message and is not saved.
            if(!result.IsSuccessStatusCode) throw new InvalidOperationException($"MPC-Auftrag abgelehnt (HTTP {(int)result.StatusCode}: {body})");
            var receipt = Receipt(body);
            // Updates the stored order with the same Id when one exists, otherwise
            // Json.Clone(order); the object saved is the one returned.
            var live = repository.GetOrders().FirstOrDefault(x => x.Id == order.Id) ?? Json.Clone(order);
            // Only a recognisable receipt counts as acceptance; a 2xx answer without one is left
            // unclear for a check in the dispatch, never resent automatically.
            live.Result="An Zentrale gesendet"+(receipt==null?" · keine Auftragsnummer erkannt, im Dispatch prüfen":$" · Auftrag {receipt}")+(c.AutomaticBooking?" · automatische Zuweisung":"");
            // Without a receipt the previous RemoteId stays and the state becomes Unklar; with
            // one, RemoteId is replaced and the state is Angenommen.
            live.RemoteId=receipt ?? live.RemoteId; live.State=receipt==null?OrderState.Unklar:OrderState.Angenommen;
            repository.SaveOrder(live); return live;
        } finally { gate.Release(); }
    }

    /// <summary>Auftragsnummer aus der Antwort der Zentrale; null, wenn keine Bestätigung erkennbar ist.</summary>
    public static string? Receipt(string body) {
        // Bare true gives the placeholder "bestätigt", a bare GUID string is returned as is, false
        // or null give null, and objects are searched for an id; malformed JSON yields null.
        try {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if(root.ValueKind is JsonValueKind.False or JsonValueKind.Null) return null;
            if(root.ValueKind == JsonValueKind.True) return "bestätigt";
            if(root.ValueKind == JsonValueKind.String && Guid.TryParse(root.GetString(), out _)) return root.GetString();
            if(root.ValueKind == JsonValueKind.Object) {
                // A success property that is false, in any letter case, rejects the object before
                // ids are read, e.g. {"success":false,"id":7} gives null.
                foreach(var property in root.EnumerateObject())
                    if(property.Name.Equals("success", StringComparison.OrdinalIgnoreCase) &&
                       property.Value.ValueKind == JsonValueKind.False) return null;
                // Names must match one listed spelling exactly. Empty values and "0" are skipped
                // so a later candidate can match, e.g. {"id":0,"jobID":"A1"} gives "A1".
                foreach(var property in root.EnumerateObject())
                    if(new[]{"jobDetailID","jobDetailId","JobDetailID","jobID","id"}.Contains(property.Name) &&
                       property.Value.ValueKind is JsonValueKind.Number or JsonValueKind.String &&
                       !string.IsNullOrWhiteSpace(property.Value.ToString()) && property.Value.ToString() != "0")
                        return property.Value.ToString();
                // Otherwise the jobDetail, data and result objects are searched in that order with
                // the same rules, e.g. {"data":{"jobDetailID":12}} gives "12".
                foreach(var wrapper in new[]{"jobDetail","data","result"})
                    if(root.TryGetProperty(wrapper,out var child) && child.ValueKind == JsonValueKind.Object && Receipt(child.GetRawText()) is { } nested)
                        return nested;
            }
        } catch(JsonException) { }
        return null;
    }

    /// <summary>Einstellungen aus einem Verbindungsprofil (JSON); der API-Schlüssel kann auch als Parameter »key« der URL stehen.</summary>
    public static MpcSettings ImportProfile(string json) {
        var node = JsonNode.Parse(json) ?? throw new InvalidOperationException("Profil ist leer.");
        var c = new MpcSettings();
        var secretText = node["secret"]?.ToString();
        // A secret field holding JSON text becomes the source of credentials; otherwise they are
        // read from the top level. TenantId defaults to "1".
        var secret = !string.IsNullOrWhiteSpace(secretText) && secretText.TrimStart().StartsWith('{') ? JsonNode.Parse(secretText)! : node;
        c.ClientId = secret["client_id"]?.ToString() ?? "";
        c.ClientSecret = secret["client_secret"]?.ToString() ?? "";
        c.ApiKey = secret["api_key"]?.ToString() ?? "";
        c.TenantId = secret["clientID"]?.ToString() ?? "1";
        if(secret["base_url"] != null) c.BaseUrl = secret["base_url"]!.ToString().TrimEnd('/');
        // A url entry overrides base_url: its path without query becomes BaseUrl with a trailing
        // /jobs removed, and a key parameter replaces api_key. For example, a url ending in
        // /api/jobs?key=a%2Bb gives a BaseUrl ending in /api and ApiKey a+b.
        if(node["url"] != null && Uri.TryCreate(node["url"]!.ToString(), UriKind.Absolute, out var u)) {
            c.BaseUrl = u.GetLeftPart(UriPartial.Path).TrimEnd('/');
            if(c.BaseUrl.EndsWith("/jobs")) c.BaseUrl = c.BaseUrl[..^5];
            foreach(var pair in u.Query.TrimStart('?').Split('&'))
                if(pair.Split('=', 2) is [var k, var v] && k == "key") c.ApiKey = Uri.UnescapeDataString(v);
        }
        // An explicit token_url wins; otherwise the token endpoint follows the final BaseUrl,
        // including one taken from url.
        c.TokenUrl = secret["token_url"]?.ToString() ?? c.BaseUrl + "/token";
        return c;
    }
}
