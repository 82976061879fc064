namespace AnrufPilot.Core;

public sealed class Address
{
    public string Street { get; set; } = "";
    public string Number { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    /// <summary>
    /// Spoken to the caller and shown in the order summary: "Hauptstraße 5, 12345 Musterstadt";
    /// an empty postal code leaves no gap.
    /// </summary>
    public override string ToString() => $"{Street} {Number}".Trim() + ", " + $"{Zip} {City}".Trim();
}

public sealed class CallbackRequest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CallId { get; set; } = "";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Reason { get; set; } = "";
    public bool Completed { get; set; }
}

public sealed class CallerContact
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Phone { get; set; } = "";
    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTimeOffset FirstSeen { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
    public int Calls { get; set; } = 1;
}

/// <summary>
/// What the assistant took down in one call; the id is the call id, so storing again replaces the
/// record.
/// </summary>
public sealed class ConversationRecord
{
    public string Id { get; set; } = "";
    public DateTimeOffset Started { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? Ended { get; set; }
    public string CallerNumber { get; set; } = "";
    public string CallerName { get; set; } = "";
    public string Called { get; set; } = "";
    public string ConnectionName { get; set; } = "";
    public string State { get; set; } = "Läuft";
    public string Summary { get; set; } = "";
    public Dictionary<string, string> Fields { get; set; } = [];
    public List<string> Actions { get; set; } = [];
    public string MailState { get; set; } = "";
}

public sealed record DashboardSnapshot(int CallsToday, int OpenDraftOrders, decimal SpendToday);
