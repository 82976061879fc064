namespace AnrufPilot.Core;

/// <summary>
/// SIP access of one connection. An empty Server means no SIP is configured; BindAddress must
/// parse as an IP address, 0.0.0.0 listens on every interface.
/// </summary>
public sealed class SipSettings
{
    public string Profile { get; set; } = "Allgemein SIP";
    public string Server { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Register { get; set; } = true;
    public string BindAddress { get; set; } = "0.0.0.0";
    public int LocalPort { get; set; } = 5072;
    public int MaxConcurrentCalls { get; set; } = 2;
    public string TransferMethod { get; set; } = "REFER";
    public int DialTimeoutSeconds { get; set; } = 30;
    public string DialPrefix { get; set; } = "";
}

/// <summary>
/// Optional FRITZ!Box CallMonitor feed (TCP 1012, enabled on the box with #96*5*); only shows calls
/// in the Live-Monitor and is not needed for SIP.
/// </summary>
public sealed class FritzMonitorSettings
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; } = 1012;
}

/// <summary>
/// Legal notice and privacy data for the texts on "Rechtliches"; an empty PrivacyContact means
/// Email is used.
/// </summary>
public sealed class LegalSettings
{
    public string ProviderName { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public string Street { get; set; } = "";
    public string PostalCity { get; set; } = "";
    public string Country { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string VatId { get; set; } = "";
    public string RegisterInfo { get; set; } = "";
    public string PrivacyContact { get; set; } = "";
}

/// <summary>
/// One knowledge answer; suggestions from the assistant arrive unapproved and are only used once
/// approved.
/// </summary>
public sealed class KnowledgeEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Approved { get; set; }
    public string Keywords { get; set; } = "";
    public string Answer { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>
/// One sidebar entry; Key is the page routed by the main window, Label the text shown.
/// </summary>
public sealed class NavigationItem
{
    public NavigationItem(string key) { Key = key; Label = key; }
    public string Key { get; set; }
    public string Label { get; set; }
    public bool Visible { get; set; } = true;
}

/// <summary>
/// Defaults of a fresh settings file: the sidebar with every page of the main window, and a flow
/// that contains the default start and fallback steps, every target of the default key shortcuts
/// and the fixed steps the flow editor offers, so validation only asks for the forwarding numbers.
/// </summary>
public static class SettingsDefaults
{
    public static List<NavigationItem> Navigation() =>
    [
        new("Übersicht"), new("Live-Monitor"), new("Einrichtung"), new("CTI Server") { Label = "CTI-Zentrale" }, new("Anschluss-Assistent"),
        new("Ansagen"), new("Abläufe"), new("Zeitpläne"), new("KI & Wissen"), new("Fragen & Befehle"), new("Stimmen & Lokal"),
        new("Aufträge"), new("Rückrufe"), new("Kontakte & Gespräche"), new("Verlauf"), new("E-Mail & Aufnahmen"),
        new("Lizenz & Module"), new("Rechtliches"), new("Einstellungen"),
    ];

    public static List<Announcement> Announcements() =>
    [
        new() { Id = "begruessung", Name = "Begrüßung", Text = "Guten Tag und herzlich willkommen." },
        new() { Id = "menue", Name = "Hauptmenü", Text = "Für eine Fahrt oder Ihr Anliegen drücken Sie die Eins. Um mit der Zentrale verbunden zu werden, drücken Sie die Zwei." },
        new() { Id = "geschlossen", Name = "Geschlossen", Text = "Wir sind zurzeit nicht erreichbar. Bitte rufen Sie später wieder an." },
        new() { Id = "verbinden", Name = "Verbinden", Text = "Einen Moment bitte, ich verbinde Sie." },
    ];

    public static List<FlowNode> Nodes() =>
    [
        new() { Id = "wilkommen", Name = "Begrüßung", Action = NodeAction.Ansage, AnnouncementId = "begruessung", Next = "menu" },
        new() { Id = "menu", Name = "Hauptmenü", Action = NodeAction.Menü, AnnouncementId = "menue", Seconds = 8, Digit1 = "ki", Digit2 = "handy", Failure = "ki" },
        new() { Id = "ki", Name = "KI-Assistent", Action = NodeAction.KI, Failure = "patch" },
        new() { Id = "patch", Name = "Zur Zentrale", Action = NodeAction.Weiterleiten, Failure = "auflegen" },
        new() { Id = "hinweis", Name = "Hinweis", Action = NodeAction.Ansage, AnnouncementId = "verbinden", Next = "handy" },
        new() { Id = "handy", Name = "Handy / Fahrer", Action = NodeAction.Weiterleiten, Failure = "warteschlange" },
        new() { Id = "warteschlange", Name = "Warteschlange", Action = NodeAction.Warten, Seconds = 10, Next = "patch" },
        new() { Id = "geschlossen", Name = "Geschlossen", Action = NodeAction.Ansage, AnnouncementId = "geschlossen", Next = "auflegen" },
        new() { Id = "auflegen", Name = "Auflegen", Action = NodeAction.Auflegen },
    ];
}
