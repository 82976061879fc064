/*
 * Defines the full persisted configuration tree. Settings is the root object, and each subsystem
 * (telephony connections, TAPI/CTI maintenance, AI, booking API, announcements, call flow,
 * schedules) hangs off it as a nested class with defaults in its initializers. Announcements,
 * Nodes and Navigation start from SettingsDefaults, while Schedules and Knowledge start empty.
 * Flow steps refer to each other and to announcements by string Id, through
 * FlowNode.Next/Failure/Digit*, ScheduleRule.Node and Settings.StartNode/FallbackNode. Nothing in
 * these classes checks that such an Id exists.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace AnrufPilot.Core;

public sealed class Settings
{
    /// <summary>
    /// Excluded from JSON, so it is rebuilt at runtime. Comparison ignores case, so "Abc" and "abc"
    /// count as the same Id.
    /// </summary>
    [JsonIgnore]
    public HashSet<string> KnownKnowledgeIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public MailSettings Mail { get; set; } = new();

    public RecordingSettings Recording { get; set; } = new();

    /// <summary>
    /// Schema version number stored with the settings; a new Settings object starts at 20.
    /// </summary>
    public int Schema { get; set; } = 20;

    public string Company { get; set; } = "";
    public string BusinessMode { get; set; } = "Taxi";
    public LicenseSettings License { get; set; } = new();
    public LegalSettings Legal { get; set; } = new();
    public LocalSettings Local { get; set; } = new();
    public DispatchSettings Dispatch { get; set; } = new();

    /// <summary>
    /// Defaults to the machine's local time zone Id when the object is created, so a file without
    /// this field takes the zone of the machine reading it.
    /// </summary>
    public string TimeZone { get; set; } = TimeZoneInfo.Local.Id;

    /// <summary>
    /// These are node Ids, compared against FlowNode.Id. UseFallbackNode decides whether
    /// FallbackNode is used.
    /// </summary>
    public string StartNode { get; set; } = "wilkommen";

    public bool DirectSipFlowEnabled { get; set; }

    public string FallbackNode { get; set; } = "patch";

    public bool UseFallbackNode { get; set; } = true;

    public int MaxCallSeconds { get; set; } = 120;

    public int RetentionDays { get; set; } = 90;

    public bool StartMinimized { get; set; }
    public bool ShowTrayNotifications { get; set; } = true;

    public bool AutoConnect { get; set; } = true;
    public string TelephonyStartMode { get; set; } = "Manuell";
    public bool RestartAfterCrash { get; set; } = true;
    /// <summary>
    /// Days are stored as a comma-separated list of German two-letter abbreviations, and times as
    /// "HH:mm" text; they are not parsed here.
    /// </summary>
    public string TelephonyScheduleDays { get; set; } = "Mo,Di,Mi,Do,Fr,Sa,So";
    public string TelephonyScheduleStart { get; set; } = "08:00";
    public string TelephonyScheduleEnd { get; set; } = "22:00";
    public string Theme { get; set; } = "Hell";

    public string PrimaryConnectionName { get; set; } = "Anlage 1 – Fritz!Box";
    public string PrimaryConnectionType { get; set; } = "FRITZ!Box";
    public SipSettings Sip { get; set; } = new();
    public FritzMonitorSettings FritzMonitor { get; set; } = new();
    public List<PhoneConnectionSettings> AdditionalConnections { get; set; } = [];
    public TapiSettings Tapi { get; set; } = new();
    public CtiServerSettings CtiServer { get; set; } = new();
    public CtiMaintenanceSettings CtiMaintenance { get; set; } = new();
    public AiSettings Ai { get; set; } = new();
    public AssistantAutomationSettings Assistant { get; set; } = new();
    public MpcSettings Mpc { get; set; } = new();

    public List<Announcement> Announcements { get; set; } = SettingsDefaults.Announcements();

    public List<FlowNode> Nodes { get; set; } = SettingsDefaults.Nodes();

    public List<ScheduleRule> Schedules { get; set; } = [];

    public List<KnowledgeEntry> Knowledge { get; set; } = [];

    public List<NavigationItem> Navigation { get; set; } = SettingsDefaults.Navigation();
}

public sealed class PhoneConnectionSettings
{
    public string Type { get; set; } = "SIP-Telefonanlage";
    /// <summary>
    /// The first 10 of the 32 hex characters of a new GUID, which gives a short random Id for each
    /// added connection.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "Weitere Anlage";
    public bool Enabled { get; set; } = true;
    public bool SipEnabled { get; set; } = true;
    /// <summary>
    /// Each added connection gets its own SipSettings with LocalPort set to 5074; the primary
    /// connection's Sip uses the type's own default.
    /// </summary>
    public SipSettings Sip { get; set; } = new() { LocalPort = 5074 };
    public FritzMonitorSettings FritzMonitor { get; set; } = new();
}

public sealed class TapiSettings
{
    public bool Enabled { get; set; }
    public bool RedirectIncoming { get; set; }
    public int DeviceId { get; set; } = -1;
    public bool Driver32Bit { get; set; } = true;
    public string AssistantExtension { get; set; } = "";
}

public sealed class CtiMaintenanceSettings
{
    public int MaxConnectedMinutes { get; set; }
    public bool ScheduledRestartEnabled { get; set; }

    public bool WatchdogEnabled { get; set; } = true;
    public int HealthIntervalSeconds { get; set; } = 30;
    public int RecoveryCooldownMinutes { get; set; } = 5;

    public bool AutoReleaseStaleTapiCalls { get; set; } = true;
    /// <summary>
    /// Thresholds are in seconds, except RecoveryCooldownMinutes and MaxConnectedMinutes, which are
    /// in minutes.
    /// </summary>
    public int StaleRingingSeconds { get; set; } = 180;
    public int StaleSetupSeconds { get; set; } = 180;
    public int StaleDisconnectedSeconds { get; set; } = 20;
    public int VirtualTestAutoEndSeconds { get; set; } = 90;

    public bool TransportWatchdogEnabled { get; set; } = true;
    public int TransportCallAckTimeoutSeconds { get; set; } = 12;
    public int TransportStaleSeconds { get; set; } = 60;
    public bool SeparateConnectedStatePerClient { get; set; } = true;

    public string LastTestCallerNumber { get; set; } = "01721234567";
    public string ScheduledRestartDays { get; set; } = "Mo,Di,Mi,Do,Fr,Sa,So";
    public string ScheduledRestartTime { get; set; } = "04:30";
    public string ScheduledRestartMode { get; set; } = "CTI/TAPI";
    public bool SkipFullRestartDuringCalls { get; set; } = true;
}

public sealed class AiSettings
{
    public string Language { get; set; } = "de-DE";
    public string ConversationEngine { get; set; } = "Lokal";
    public string AnnouncementEngine { get; set; } = "Lokal";
    public string VoiceStyle { get; set; } = "Sprich entspannt, warm und natürlich auf Hochdeutsch. Kurze Sätze, ruhiges Tempo, kein Werbeton.";
    public bool CloudAnnouncements { get; set; }
    public string ApiKey { get; set; } = "";
    public string Region { get; set; } = "Standard";
    /// <summary>
    /// Only the exact, case-sensitive value "EU" selects the EU host. "Standard", "eu" or any other
    /// value falls back to the default host.
    /// </summary>
    public string ApiBase => Region == "EU" ? "https://eu.api.openai.com/v1/" : "https://api.openai.com/v1/";
    public string Model { get; set; } = "gpt-realtime-2.1";
    public string Voice { get; set; } = "marin";
    public string TtsModel { get; set; } = "gpt-4o-mini-tts";
    public string WindowsVoice { get; set; } = "";
    public string Instructions { get; set; } =
        "Sprich natürlich, freundlich, ruhig und kurz auf Deutsch. Frage jeweils nur eine Sache. Bei unklaren Adressen frage nach. Erfinde keine Preise, Öffnungszeiten oder Wartezeiten. Auf Wunsch zur Zentrale verbinden.";

    public int MaxOutputTokens { get; set; } = 500;
    /// <summary>
    /// DailyBudgetUsd and the four PerMillion rates are decimals in USD.
    /// </summary>
    public decimal DailyBudgetUsd { get; set; } = 5m;
    public decimal AudioInputPerMillion { get; set; } = 10m;
    public decimal AudioOutputPerMillion { get; set; } = 20m;
    public decimal TextInputPerMillion { get; set; } = 0.6m;
    public decimal TextOutputPerMillion { get; set; } = 2.4m;
    public bool EnableLearningSuggestions { get; set; } = true;
}

public sealed class MpcSettings
{
    public bool Enabled { get; set; }
    public bool AutomaticBooking { get; set; }
    public string BaseUrl { get; set; } = "https://api.mpc-software.de/taris/passenger";
    public string TokenUrl { get; set; } = "https://api.mpc-software.de/taris/passenger/token";
    /// <summary>
    /// Derived from BaseUrl like TokenUrl's default; ImportProfile strips this "/jobs" from a
    /// profile URL.
    /// </summary>
    public string OrderUrl => BaseUrl.TrimEnd('/') + "/jobs";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string TenantId { get; set; } = "1";
    public int LeadMinutes { get; set; } = 18;
    public int DurationMinutes { get; set; } = 30;
    public string PaymentName { get; set; } = "Bar";
    public int Payment { get; set; }
}

public sealed class Announcement
{
    /// <summary>
    /// DisplayName from System.ComponentModel supplies the labels that property grids and data
    /// binding show instead of the property names.
    /// </summary>
    [DisplayName("Kennung")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    [DisplayName("Name")]
    public string Name { get; set; } = "Neue Ansage";

    [DisplayName("Ansagetext")]
    public string Text { get; set; } = "";

    [DisplayName("Eigene WAV-Datei")]
    public string WavFile { get; set; } = "";

    /// <summary>
    /// List and combo controls show the Name, not the type name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class FlowNode
{
    /// <summary>
    /// The first 8 hex characters of a new GUID. This is what other nodes, schedules and StartNode
    /// store as a reference.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];

    public string Name { get; set; } = "Neuer Schritt";

    public string AnnouncementId { get; set; } = "";

    public NodeAction Action { get; set; }

    public string Next { get; set; } = "";

    public string Failure { get; set; } = "";

    public string Phone { get; set; } = "";

    public int Seconds { get; set; } = 10;

    public string Digit0 { get; set; } = "";

    public string Digit1 { get; set; } = "";

    public string Digit2 { get; set; } = "";

    public string Digit3 { get; set; } = "";

    public string Digit4 { get; set; } = "";

    public string Digit5 { get; set; } = "";

    public string Digit6 { get; set; } = "";

    public string Digit7 { get; set; } = "";

    public string Digit8 { get; set; } = "";

    public string Digit9 { get; set; } = "";

    public string DigitStar { get; set; } = "";

    public string DigitHash { get; set; } = "";

    /// <summary>
    /// Maps a keypad character to its target node Id. Any other character, including letters,
    /// returns "", the same as an unassigned key.
    /// </summary>
    public string Digit(char d) => d switch
    {
        '0' => Digit0,
        '1' => Digit1,
        '2' => Digit2,
        '3' => Digit3,
        '4' => Digit4,
        '5' => Digit5,
        '6' => Digit6,
        '7' => Digit7,
        '8' => Digit8,
        '9' => Digit9,
        '*' => DigitStar,
        '#' => DigitHash,
        _ => ""
    };

    /// <summary>
    /// Returns non-empty targets in a fixed order: Next, Failure, 0–9, *, #. Duplicate Ids are
    /// kept, so a node reached by two keys appears twice.
    /// </summary>
    public IEnumerable<string> Targets() => new[]
    {
        Next, Failure,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, DigitStar, DigitHash
    }.Where(x => x.Length > 0);

    public override string ToString() => Name;
}

public sealed class ScheduleRule
{
    public bool Enabled { get; set; } = true;

    public string Name { get; set; } = "Neue Zeitregel";

    public int Priority { get; set; } = 10;

    /// <summary>
    /// The defaults set Start later than End, a span that crosses midnight; how that is read is
    /// decided by whoever evaluates the rule.
    /// </summary>
    public string Days { get; set; } = "Mo,Di,Mi,Do,Fr";

    public string Start { get; set; } = "18:00";

    public string End { get; set; } = "06:00";

    public string Node { get; set; } = "geschlossen";
    /// <summary>
    /// Both are optional, and null means no date limit on that side.
    /// </summary>
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
}
