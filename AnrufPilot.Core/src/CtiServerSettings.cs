/*
 * Holds mutable CTI server settings with defaults: bind address, ports, client accounts, and
 * per-line rules that carry time-based action rules. CtiDialPlan normalises phone numbers from raw
 * text or SIP/tel URIs. Normalize and LookupKey both first strip URI syntax through
 * ExtractAddress. Normalize keeps digits, '#', '*' and a leading '+', rewrites a configurable
 * country code to a national leading 0, then removes leading characters and adds a prefix.
 * LookupKey keeps only digits and folds +49 or 0049 to 0.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AnrufPilot.Core;
public sealed class CtiServerSettings
{
	public bool Enabled { get; set; }
	public string BindAddress { get; set; } = "0.0.0.0";
	public int Port { get; set; } = 6240;
	public int DiscoveryPort { get; set; } = 6241;
	public string DriverMode { get; set; } = "Automatisch";
	public string ResolvedDriverMode { get; set; } = "";
	public bool StartWithWindows { get; set; }
	public bool PublishSipLines { get; set; } = true;
	public string ApiToken { get; set; } = "";
	public string ServerName { get; set; } = Environment.MachineName;
	public string CertificateThumbprint { get; set; } = "";
	public bool Driver32Bit { get; set; }
	public bool PreserveInitialIncomingCaller { get; set; } = true;
	public string IncomingAddPrefix { get; set; } = "";
	public int IncomingRemoveLeading { get; set; }
	public List<CtiClientAccount> Clients { get; set; } = [];
	public List<CtiLineRule> Lines { get; set; } = [];
}
public sealed class CtiLineRule
{
	public int DeviceId { get; set; } = -1;
	public string Name { get; set; } = "TAPI-Leitung";
	public bool Enabled { get; set; } = true;
	public bool AutoAssistant { get; set; }
	public string AssistantExtension { get; set; } = "";
	public string DefaultIncomingMode { get; set; } = "Signalisieren";
	public string DefaultForwardTarget { get; set; } = "";
	public List<CtiTimeActionRule> TimeRules { get; set; } = [];
	public string AllowedClients { get; set; } = "";
	public bool AllowTakeover { get; set; } = true;
	public bool AllowDial { get; set; } = true;
	public bool AllowAnswer { get; set; } = true;
	public bool AllowHangup { get; set; } = true;
	public string Source { get; set; } = "TAPI";
	public string ConnectionId { get; set; } = "";
	public string LineKey { get; set; } = "";
	/// <summary>
	/// An empty list or an entry "*" allows every client. Names are split on ',' or ';' and
	/// compared case-insensitively, so "Empfang; Büro" allows "büro".
	/// </summary>
	public bool Allows(string clientName)
	{
		var names = AllowedClients.Split([',', ';']).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
		return names.Length == 0 || names.Any(x => x == "*" || x.Equals(clientName, StringComparison.OrdinalIgnoreCase));
	}
}
public sealed class CtiTimeActionRule
{
	public bool Enabled { get; set; } = true;
	public string Name { get; set; } = "Neue Regel";
	public int Priority { get; set; } = 10;
	public string Days { get; set; } = "Mo,Di,Mi,Do,Fr";
	public string Start { get; set; } = "18:00";
	public string End { get; set; } = "06:00";
	public string Mode { get; set; } = "Signalisieren";
	public string Target { get; set; } = "";
}
public static class CtiDialPlan
{
	/// <summary>
	/// For example, "+49 (30) 1234" filters to "+49301234" and becomes "0301234"; "0049 030 1234"
	/// gives the same result, because zeros after the country code are trimmed before one 0 is
	/// added.
	/// </summary>
	public static string Normalize(string raw, int removeLeading = 0, string? addPrefix = null, string countryCode = "49")
	{
		var s = ExtractAddress(raw);
		if (s.Length == 0) return "";
		var digits = new StringBuilder(s.Length);
		foreach (var c in s)
		{
			// A '+' is kept only as the first output character; any later '+' and all other
			// characters are dropped.
			if (char.IsDigit(c) || c is '#' or '*') digits.Append(c);
			else if (c == '+' && digits.Length == 0) digits.Append(c);
		}
		s = digits.ToString();
		if (s.Length == 0) return "";
		// "+49", "0049" and "49" all reduce to "49"; null falls back to "49", while "" or "0"
		// reduces to empty and skips the rewrite.
		countryCode = (countryCode ?? "49").TrimStart('+', '0');
		if (countryCode.Length > 0) {
			var plus = "+" + countryCode;
			var zeros = "00" + countryCode;
			if (s.StartsWith(plus, StringComparison.Ordinal)) {
				var rest = s[plus.Length..].TrimStart('0');
				// A bare "+49" with nothing after it becomes "0".
				s = rest.Length > 0 ? "0" + rest : "0";
			} else if (s.StartsWith(zeros, StringComparison.Ordinal)) {
				var rest = s[zeros.Length..].TrimStart('0');
				s = rest.Length > 0 ? "0" + rest : "0";
			}
		}
		// The count is capped at the length, so removing 1 from "0301234" gives "301234", and
		// removing 10 gives "".
		if (removeLeading > 0 && s.Length > 0) s = s[Math.Min(removeLeading, s.Length)..];
		var prefix = CleanPrefix(addPrefix);
		// A prefix already present is not doubled, and prefix "0" is not put before "+..." or
		// "00..." forms. With prefix "0", "123" becomes "0123" while "+3312" is unchanged.
		if (prefix.Length > 0 && !HasEquivalentPrefix(s, prefix)) s = prefix + s;
		return s;
	}
	/// <summary>
	/// The country code is fixed at 49 here, whatever Normalize was given. "+49 30 1234" gives
	/// "0301234", but "4930..." without '+' keeps its digits.
	/// </summary>
	public static string LookupKey(string raw)
	{
		var normalized = ExtractAddress(raw);
		var digits = new string(normalized.Where(char.IsDigit).ToArray());
		if (digits.StartsWith("0049", StringComparison.Ordinal)) digits = "0" + digits[4..];
		else if (normalized.TrimStart().StartsWith("+49", StringComparison.Ordinal) && digits.StartsWith("49", StringComparison.Ordinal)) digits = "0" + digits[2..];
		return digits;
	}
	/// <summary>
	/// Keeps the first line only, removes a "tel:" and then a "sip:" scheme, and cuts at '@' and
	/// ';', so "sip:0301234@pbx;user=phone" gives "0301234". A '@' or ';' at index 0 is not cut.
	/// </summary>
	static string ExtractAddress(string raw)
	{
		var s = (raw ?? "").Trim();
		if (s.Length == 0) return "";
		var cut = s.IndexOfAny(['\r', '\n']);
		if (cut >= 0) s = s[..cut].Trim(); // nur die erste Adresszeile
		if (s.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
		if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
		var at = s.IndexOf('@');
		if (at > 0) s = s[..at];
		var sep = s.IndexOf(';');
		if (sep > 0) s = s[..sep];
		return s.Trim();
	}

	/// <summary>
	/// Uses the same character filter as Normalize, so a prefix such as "+ 0" becomes "+0".
	/// </summary>
	static string CleanPrefix(string? prefix)
	{
		if (string.IsNullOrWhiteSpace(prefix)) return "";
		var raw = prefix.Trim();
		var sb = new StringBuilder();
		foreach (var c in raw)
		{
			if (char.IsDigit(c) || c is '#' or '*') sb.Append(c);
			else if (c == '+' && sb.Length == 0) sb.Append(c);
		}
		return sb.ToString();
	}
	static bool HasEquivalentPrefix(string value, string prefix)
	{
		if (value.StartsWith(prefix, StringComparison.Ordinal)) return true;
		if (prefix == "0" && (value.StartsWith("+", StringComparison.Ordinal) || value.StartsWith("00", StringComparison.Ordinal))) return true;
		return false;
	}
}
public sealed record CtiPhonebookEntry(string Phone, string Name, DateTimeOffset Updated);
