/*
 * Data records for the call-handling side: taxi-style orders with their own validation, call log
 * entries, and AppData, which groups every persisted list plus the license cache. Order.Validate
 * is lazy and reports problems as German user messages, without throwing.
 */
using System.Text.RegularExpressions;

namespace AnrufPilot.Core;

public sealed class Order
{
    /// <summary>
    /// "FL-" followed by the 32 hex digits of a new GUID, so every new Order gets a distinct Id.
    /// </summary>
    public string Id { get; set; } = $"FL-{Guid.NewGuid():N}";

    public string CallId { get; set; } = "";

    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;

    public string Name { get; set; } = "";

    public string Phone { get; set; } = "";

    public Address Pickup { get; set; } = new();

    public Address Destination { get; set; } = new();

    /// <summary>
    /// Local clock time, unlike Created, which is UTC. It defaults to 18 minutes from creation, the
    /// same value as MpcSettings.LeadMinutes.
    /// </summary>
    public DateTime PickupLocal { get; set; } = DateTime.Now.AddMinutes(18);

    public int Passengers { get; set; } = 1;

    public string Note { get; set; } = "";

    public string RemoteId { get; set; } = "";

    public string Result { get; set; } = "";

    public bool CallerConfirmed { get; set; }
    public OrderState State { get; set; }

    public string Summary =>
        $"{Name}, {Pickup} nach {Destination}, {PickupLocal:dd.MM.yyyy HH:mm}, {Passengers} Personen, Rückruf {Phone}";

    /// <summary>
    /// Yields one message per problem found; an empty sequence means valid. CallerConfirmed and
    /// State are not checked here.
    /// </summary>
    public IEnumerable<string> Validate()
    {
        if (Name.Trim().Length < 2) yield return "Name fehlt.";

        // Accepts an optional leading "+" and then 5 to 30 digits, spaces, parentheses, slashes or
        // hyphens. "+49 (30) 123-45" passes; "" and "12a45" fail.
        if (!Regex.IsMatch(Phone, @"^\+?[0-9 ()/\-]{5,30}$"))
            yield return "Rückrufnummer fehlt oder ist ungültig.";

        // Both addresses run the same check, so if both are incomplete the same message is yielded
        // twice.
        foreach (var address in new[] { Pickup, Destination })
        {
            if (address.Street.Trim().Length < 2 ||
                address.City.Trim().Length < 2 ||
                address.Number.Trim().Length == 0)
                yield return "Straße, Hausnummer und Ort für Start und Ziel vollständig angeben.";
        }

        if (Passengers is < 1 or > 8)
            yield return "Personenzahl muss zwischen 1 und 8 liegen.";

        if (Note.Length > 1500)
            yield return "Notiz ist zu lang.";
    }
}

public sealed class CallRecord
{
    public string Id { get; set; } = "";
    public DateTimeOffset Time { get; set; } = DateTimeOffset.UtcNow;
    public string ConnectionId { get; set; } = "primary";
    public string ConnectionName { get; set; } = "Anlage 1";
    public string Direction { get; set; } = "Eingehend";
    public string LocalNumber { get; set; } = "";
    public string RemoteNumber { get; set; } = "";
    public string Caller { get; set; } = "";
    public string Status { get; set; } = "Eingehend";
    public int Seconds { get; set; }
    public decimal EstimatedUsd { get; set; }
}

public sealed class AppData
{
    public List<RecordingRecord> Recordings { get; set; } = [];

    public List<MailRecord> MailLog { get; set; } = [];
    public List<CallbackRequest> Callbacks { get; set; } = [];

    public LicenseCache LicenseCache { get; set; } = new();
    public List<Order> Orders { get; set; } = [];
    public List<CallRecord> Calls { get; set; } = [];
    public List<CallerContact> Contacts { get; set; } = [];
    public List<ConversationRecord> Conversations { get; set; } = [];
    /// <summary>
    /// Running cost totals as decimals, keyed by a string.
    /// </summary>
    public Dictionary<string, decimal> DailyUsage { get; set; } = [];
}
