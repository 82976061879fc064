/*
 * Routes an order to whichever single dispatch the settings enable and records the outcome on the
 * order. SubmitAsync reads repo.Settings once and rejects a wrong dispatch setup, an already sent
 * or unclear order, failed validation and a missing license, in that order. It then either returns
 * the mpc client's result or posts the Payload JSON itself. On the HTTP path the order is saved
 * twice: as Senden before the request and with its final state afterwards, so a stored Senden or
 * Unklar order blocks every later submission.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// Sends an order to the one active dispatch: MPC/TARIS through MpcClient, or the own HTTPS interface (POST
/// JSON, Idempotency-Key = request id; accepted only for HTTP 2xx with "accepted": true). An answer that is
/// neither accepted nor rejected leaves the order "Unklar", and such an order is never sent again.
/// </summary>
internal sealed class DispatchRouter(Repository repo, HttpClient http, MpcClient mpc, ILicenseAccess license) : IDispatch
{
    /// <summary>
    /// True when either dispatch is switched on, including the case where both are on, which
    /// SubmitAsync refuses.
    /// </summary>
    public bool Enabled { get { var s = repo.Settings; return s.Mpc.Enabled || s.Dispatch.HttpEnabled; } }
    /// <summary>
    /// An enabled Mpc decides alone through its own AutomaticBooking flag; only without it do the
    /// two HTTP flags count. For example, Mpc off, HttpEnabled on and Dispatch.AutomaticBooking on
    /// gives true.
    /// </summary>
    public bool Automatic { get { var s = repo.Settings; return s.Mpc.Enabled ? s.Mpc.AutomaticBooking : s.Dispatch.HttpEnabled && s.Dispatch.AutomaticBooking; } }

    public async Task<Order> SubmitAsync(Order order, CancellationToken ct)
    {
        var s = repo.Settings;
        // Equal flags mean both on or both off; Mpc.Enabled then picks the message, true meaning
        // both are on and false meaning none is.
        if (s.Mpc.Enabled == s.Dispatch.HttpEnabled) throw new InvalidOperationException(s.Mpc.Enabled ? "Genau einen Dispatch aktivieren: MPC oder die eigene HTTPS-Schnittstelle." : "Kein Dispatch aktiviert. Unter Einrichtung MPC oder die eigene HTTPS-Schnittstelle einschalten.");
        // Only these three states block. An Abgelehnt order, for example, passes this check and
        // can be submitted again.
        if (order.State is OrderState.Senden or OrderState.Angenommen or OrderState.Unklar) throw new InvalidOperationException("Dieser Auftrag wurde bereits gesendet oder ist ungeklärt und wird nicht erneut gesendet.");
        var problems = order.Validate().Distinct().ToList();
        if (problems.Count > 0) throw new InvalidOperationException(string.Join("\n", problems));
        license.Require(s.Mpc.Enabled ? "dispatch-mpc" : "dispatch-http");
        if (s.Mpc.Enabled) return await mpc.SubmitAsync(order, ct);
        // Checked before the order is saved as Senden, so an http or relative address throws while
        // the stored state stays unchanged.
        if (!Uri.TryCreate(s.Dispatch.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Auftragseingang muss eine HTTPS-Adresse sein.");
        // Stored before the request goes out, so an order whose send never completes stays Senden,
        // and the state check above refuses to send it again.
        order.State = OrderState.Senden; order.Result = "Wird an " + s.Dispatch.Name + " gesendet …"; repo.SaveOrder(order);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(JsonSerializer.Serialize(Payload(order, s.TimeZone), Json.Options), Encoding.UTF8, "application/json") };
            request.Headers.Add("Idempotency-Key", order.Id);
            if (s.Dispatch.BearerToken.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.Dispatch.BearerToken);
            using var response = await http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync();
            // null means the body held no JSON boolean named accepted; a string such as "true"
            // does not count.
            bool? accepted = null; string jobId = "";
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // Throwing here sends a non-object root down the same silent path as unparsable
                // text, leaving accepted null and jobId empty.
                if (root.ValueKind != JsonValueKind.Object) throw new JsonException();
                if (root.TryGetProperty("accepted", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False) accepted = a.GetBoolean();
                if (root.TryGetProperty("job_id", out var j)) jobId = j.ToString();
            }
            catch (JsonException) { }
            // Only a 2xx status with accepted true is accepted. Accepted false rejects whatever
            // the status, e.g. HTTP 200. Everything else is Unklar, e.g. HTTP 500 with accepted
            // true, or HTTP 200 with no accepted field.
            if (response.IsSuccessStatusCode && accepted == true) { order.State = OrderState.Angenommen; order.RemoteId = jobId; order.Result = s.Dispatch.Name + " hat angenommen" + (jobId.Length > 0 ? " · Auftrag " + jobId : "") + "."; }
            else if (accepted == false) { order.State = OrderState.Abgelehnt; order.Result = $"{s.Dispatch.Name} hat abgelehnt (HTTP {(int)response.StatusCode})."; }
            else { order.State = OrderState.Unklar; order.Result = $"Antwort unklar (HTTP {(int)response.StatusCode}). Im Dispatch prüfen; nicht erneut senden."; }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            order.State = OrderState.Unklar; order.Result = "Übertragung nicht bestätigt: " + ex.Message + " Im Dispatch prüfen; nicht erneut senden.";
        }
        // One save records whichever outcome the response or the caught exception produced.
        repo.SaveOrder(order);
        return order;
    }

    /// <summary>
    /// The order as the own HTTPS interface receives it; the pickup time carries the offset of the configured zone.
    /// </summary>
    public static object Payload(Order order, string timeZone)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        // Forced to Unspecified because the DateTimeOffset constructor rejects a Utc or Local
        // value whose kind disagrees with the given offset; GetUtcOffset then yields the zone's
        // offset for that wall-clock time, summer or winter.
        var local = DateTime.SpecifyKind(order.PickupLocal, DateTimeKind.Unspecified);
        object Place(Address a) => new { street = a.Street, number = a.Number, zip = a.Zip, city = a.City };
        return new
        {
            request_id = order.Id,
            created = order.Created,
            pickup_time = new DateTimeOffset(local, zone.GetUtcOffset(local)),
            time_zone = timeZone,
            customer = new { name = order.Name, phone = order.Phone },
            pickup = Place(order.Pickup),
            destination = Place(order.Destination),
            passengers = order.Passengers,
            note = order.Note,
            caller_confirmed = order.CallerConfirmed,
            call_id = order.CallId
        };
    }
}
