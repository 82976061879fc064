/*
 * Holds the fixed identifiers for license checks and the shape of a decoded license payload.
 * CalnoRexLicenseContract keeps product names, the token prefix, two server base addresses and the
 * lists of product aliases and components. LicensePayload is a plain System.Text.Json target with
 * no logic.
 */
using System.Text.Json.Serialization;

namespace AnrufPilot.Core;

public static class CalnoRexLicenseContract
{
    public const string ProductId = "anrufpilot";
    public const string ProductDisplay = "FL AnrufPilot";
    public const string TokenPrefix = "DP1";
    public const string ServerV2 = "https://licensing.example/api/licensecenter/v2/";
    public const string ServerV1 = "https://licensing.example/api/licensecenter/v1/";
    /// <summary>
    /// Aliases and Components are readonly references to mutable arrays, so a caller could change
    /// their elements.
    /// </summary>
    public static readonly string[] Aliases = ["anrufpilot", "fl-anrufpilot"];
    public static readonly string[] Components = ["server", "cti-client", "tapi-connector", "tapi-monitor"];
}

/// <summary>
/// Most fields are declared twice: once under a one- or two-letter JSON key and once under a long
/// snake_case key. This lets a single class deserialize either token layout. Each pair is a
/// separate property, and nothing in this class merges them, so only the one whose key was present
/// is filled. The other keeps its default: "", an empty array, default(DateTimeOffset), or null for
/// the two expiry fields.
/// </summary>
public sealed class LicensePayload
{
    [JsonPropertyName("p")] public string Product { get; set; } = "";
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("c")] public string Customer { get; set; } = "";
    [JsonPropertyName("m")] public string Machine { get; set; } = "";
    [JsonPropertyName("i")] public DateTimeOffset Issued { get; set; }
    [JsonPropertyName("e")] public DateTimeOffset? Expires { get; set; }
    [JsonPropertyName("o")] public bool Online { get; set; }
    [JsonPropertyName("s")] public string Secret { get; set; } = "";
    [JsonPropertyName("f")] public string[] Features { get; set; } = [];
    [JsonPropertyName("product")] public string ProductId { get; set; } = "";
    [JsonPropertyName("product_id")] public string ProductId2 { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("machine_code")] public string MachineCode { get; set; } = "";
    [JsonPropertyName("license_id")] public string LicenseId { get; set; } = "";
    [JsonPropertyName("activation_secret")] public string ActivationSecret { get; set; } = "";
    [JsonPropertyName("features")] public string[] Features2 { get; set; } = [];
    [JsonPropertyName("issued_at")] public DateTimeOffset IssuedAt { get; set; }
    [JsonPropertyName("valid_until")] public DateTimeOffset? ValidUntil { get; set; }
    [JsonPropertyName("edition")] public string Edition { get; set; } = "";
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
}
