/*
 * Checks whether a configured SIP server answers over IPv4 UDP and builds an ordered list of
 * diagnostic rows. SipServerAddress.Parse turns the server field into a host and port. RunAsync
 * then checks the user field, resolves the host and opens a connected UDP socket. After that it
 * either trusts a recent successful registration or sends one OPTIONS request, built by
 * CreateRequest and awaited through ExchangeAsync. A failure in the user or address step ends the
 * run early, and ResponseHint turns the final SIP status into a German hint.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.SIP;

namespace AnrufPilot.Core;
public sealed record SipConnectionState(bool Started, bool Registered, DateTimeOffset? CheckedAt, int? ResponseCode);

public sealed record SipServerAddress(string Host, int Port)
{
	/// <summary>
	/// The default port 5060 is left out, so host "pbx" with port 5080 gives "pbx:5080", while port
	/// 5060 gives just "pbx".
	/// </summary>
	public string Authority => Host + (Port == 5060 ? "" : ":" + Port);
	public static SipServerAddress Parse(string value)
	{
		var s = value.Trim();
		if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
		if (s.EndsWith(";transport=udp", StringComparison.OrdinalIgnoreCase)) s = s[..^14];
		// The pattern allows at most one colon followed by 1–5 digits, so Split yields one or two
		// parts and int.Parse cannot fail; "99999" passes here and is rejected by the range check
		// below.
		if (s.Length > 253 || !Regex.IsMatch(s, "^[a-zA-Z0-9][a-zA-Z0-9.\\-]*(?::[0-9]{1,5})?$"))
			throw new InvalidOperationException("Router-IP oder Hostname eintragen, optional :5060. Unterstützt wird SIP/UDP über IPv4; keine Webadresse, kein SIPS/TLS und keine Zugangsdaten im Serverfeld.");
		var p = s.Split(':');
		var port = p.Length == 2 ? int.Parse(p[1]) : 5060;
		if (port is < 1 or > 65535) throw new InvalidOperationException("Der SIP-Serverport muss zwischen 1 und 65535 liegen.");
		return new(p[0], port);
	}
}

public sealed class ConnectionDiagnostics
{
	/// <summary>
	/// Exact codes are tested before the 3xx range arm, so 302 gets the redirect hint and an
	/// unlisted code such as 600 falls to the default text.
	/// </summary>
	public static string ResponseHint(int code) => code switch
	{
		200 => "Der SIP-Dienst antwortet.",
		401 or 407 => "Anmeldung verlangt. Nach einem Passwortversuch: SIP-Benutzer und SIP-Passwort sowie Anmeldeberechtigung prüfen.",
		403 => "Zugriff abgelehnt. Nebenstellenzugang, Passwort, IP-Freigabe und Berechtigung in der Anlage prüfen.",
		404 => "SIP-Ziel oder Nebenstelle nicht gefunden. Serveradresse und SIP-Benutzer prüfen.",
		405 or 501 => "Diese Diagnoseabfrage wird nicht unterstützt. Die normale SIP-Anmeldung und einen echten Anruf prüfen.",
		408 => "Die Anlage meldet eine Zeitüberschreitung. Netzwerk und SIP-Dienst prüfen.",
		423 => "Die Anlage verlangt eine Registrierungsdauer. Diese Abfrage ändert keine Registrierung; normale Telefonie-Anmeldung prüfen.",
		480 => "Nebenstelle vorübergehend nicht verfügbar. Rufverteilung und Erreichbarkeit prüfen.",
		486 => "Nebenstelle oder Ziel ist besetzt.",
		488 => "Sprachformate prüfen: G.711 A-law/µ-law in der Anlage zulassen.",
		500 or 502 or 503 or 504 => "SIP-Dienst meldet eine Störung oder Überlastung. Anlage und Amtsverbindung prüfen.",
		>= 300 and < 400 => "Die Anlage verweist auf ein anderes Ziel. Den korrekten SIP-Registrar eintragen; die Diagnose folgt keiner Umleitung.",
		_ => "Antwort des SIP-Dienstes. SIP-Profil und Einstellungen der Anlage prüfen."
	};
	public async Task<IReadOnlyList<ConnectionCheck>> RunAsync(SipSettings settings, SipConnectionState state, bool sameAsRunning, IProgress<ConnectionCheck>? progress, CancellationToken ct)
	{
		var rows = new List<ConnectionCheck>();
		// Each row is stored and reported in the same step, so progress listeners see rows in the
		// order of the returned list.
		void Add(string step, CheckState result, string detail) { var r = new ConnectionCheck(step, result, detail); rows.Add(r); progress?.Report(r); }
		// A user field that is an IP address or contains '@' means the server was typed into the
		// user field, so nothing further is attempted. Plain digits are an extension, although
		// IPAddress also parses them ("621" as 0.0.2.109).
		if (IPAddress.TryParse(settings.User, out _) && !settings.User.All(char.IsDigit) || settings.User.Contains('@', StringComparison.Ordinal))
		{
			Add("SIP-Benutzer", CheckState.Fehler, "Nur den SIP-Benutzer/Nummernblock eintragen; IP und Server gehören in die Serveradresse.");
			return rows;
		}
		IPAddress? remote = null;
		SipServerAddress server;
		try
		{
			server = SipServerAddress.Parse(settings.Server);
			if (IPAddress.TryParse(server.Host, out var literal)) remote = literal;
			else
			{
				Add("Adresse im Telefonweg", CheckState.Hinweis, "Der Telefonweg wird während der Diagnose unverändert aufgelöst.");
				var addresses = await Dns.GetHostAddressesAsync(server.Host).WaitAsync(ct);
				// Prefers an IPv4 address and otherwise takes the first one, so an IPv6-only or
				// empty result fails the IPv4 check below.
				remote = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
			}
			if (remote is null || remote.AddressFamily != AddressFamily.InterNetwork)
				throw new InvalidOperationException("Für den Telefonweg wird eine IPv4-Adresse benötigt.");
			Add("Telefonweg", CheckState.OK, $"{server.Authority} → {remote} (nur SIP/UDP)");
		}
		catch (Exception ex) { Add("Telefonweg", CheckState.Fehler, CallDiagnostics.Clip(ex.Message)); return rows; }
		// The probe is skipped only if the caller passes sameAsRunning, the state is registered,
		// and the last check returned 200 at most five minutes ago. A 200 from four minutes ago
		// skips OPTIONS; one from six minutes ago sends it.
		var sameRegistrar = sameAsRunning && state.Registered && state.CheckedAt is not null &&
			DateTimeOffset.UtcNow - state.CheckedAt <= TimeSpan.FromMinutes(5) && state.ResponseCode is 200;
		Add("IP-Netzwerk", CheckState.OK, Dns.GetHostName());
		int udpPort;
		using (var udp = new UdpClient(AddressFamily.InterNetwork))
		{
			// Connecting binds the socket and fixes the server as peer; reading the OS-assigned
			// local port afterwards lets the Via header name the port that replies will reach.
			udp.Connect(remote, server.Port);
			udpPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
			// The returned endpoint goes into the Via header of the request and into the row text.
			var local = NetServices.GetSipCallLocalEndpoint(settings, udpPort);
			Add("Sendefähigkeit", CheckState.OK, $"SIP-Schnittstelle {local}; UDP {udpPort}");
			try
			{
				if (sameRegistrar)
				{
					Add("SIP-Abfrage OPTIONS", CheckState.OK, $"Gilt noch: letzte Anmeldung „{CallDiagnostics.Clip(settings.User, 40)}“ bei „{CallDiagnostics.Clip(settings.Server, 40)}“ vor kurzem akzeptiert; HTTP {state.ResponseCode}.");
				}
				else
				{
					var req = CreateRequest(SIPMethodsEnum.OPTIONS, server, settings.User, local);
					// A null result means all three attempts timed out; it becomes a
					// TimeoutException, which the catch below reports as a Fehler row. Any final
					// status, even 4xx, counts as OK because the service answered.
					var response = await ExchangeAsync(udp, req, ct)
						?? throw new TimeoutException("Der SIP-Dienst hat in drei UDP-Versuchen nicht geantwortet.");
					var code = (int)response.Status;
					Add("SIP-Abfrage OPTIONS", CheckState.OK, $"HTTP-Code {code}: {ResponseHint(code)}");
				}
			}
			catch (Exception ex) { Add("SIP-Abfrage OPTIONS", CheckState.Fehler, $"{CallDiagnostics.Clip(ex.Message)} SIP-Signalisierung UDP 5060 prüfen."); }
		}
		return rows;
	}
	/// <summary>
	/// Only OPTIONS and REGISTER are built. One GUID token serves as the Via branch suffix after
	/// the RFC 3261 cookie "z9hG4bK", as the Call-ID, and, in its first 12 characters, as the From
	/// tag. To equals From, and the user is URI-escaped.
	/// </summary>
	public static SIPRequest CreateRequest(SIPMethodsEnum method, SipServerAddress server, string user, IPEndPoint local)
	{
		if (method is not (SIPMethodsEnum.OPTIONS or SIPMethodsEnum.REGISTER)) throw new InvalidOperationException("Die Diagnose darf keine Anrufe auslösen.");
		var uri = $"sip:{server.Authority}";
		var from = $"sip:{Uri.EscapeDataString(user)}@{server.Authority}";
		var token = Guid.NewGuid().ToString("N");
		return SIPRequest.ParseSIPRequest($"{method} {uri} SIP/2.0\r\nVia: SIP/2.0/UDP {local};branch=z9hG4bK{token};rport\r\nMax-Forwards: 70\r\nFrom: <{from}>;tag={token[..12]}\r\nTo: <{from}>\r\nCall-ID: {token}\r\nCSeq: 1 {method}\r\nUser-Agent: FL-AnrufPilot-Diagnose\r\nContent-Length: 0\r\n\r\n");
	}
	/// <summary>
	/// The same bytes are sent up to three times, waiting 500, 1000 and 2000 ms, about 3.5 s in
	/// total. A per-attempt linked token times out each receive, and the exception filter tells
	/// that timeout apart from cancellation by the caller, which propagates.
	/// </summary>
	public static async Task<SIPResponse?> ExchangeAsync(UdpClient udp, SIPRequest request, CancellationToken ct)
	{
		var bytes = Encoding.UTF8.GetBytes(request.ToString());
		foreach (var wait in new[] { 500, 1000, 2000 })
		{
			await udp.SendAsync(bytes, ct);
			using var receive = CancellationTokenSource.CreateLinkedTokenSource(ct);
			receive.CancelAfter(wait);
			try
			{
				while (true)
				{
					var d = await udp.ReceiveAsync(receive.Token);
					// Oversized or unparsable datagrams are skipped without ending the current
					// wait.
					if (d.Buffer.Length > 32_000) continue;
					SIPResponse r;
					try { r = SIPResponse.ParseSIPResponse(System.Text.Encoding.UTF8.GetString(d.Buffer)); }
					catch { continue; }
					// A datagram is accepted only if it is a final response (>= 200) matching
					// Call-ID, CSeq number, method and top Via branch; provisional 1xx replies and
					// stray packets keep the loop waiting.
					if (r.Header.CallId == request.Header.CallId && r.Header.CSeq == request.Header.CSeq && r.Header.CSeqMethod == request.Method &&
						r.Header.Vias?.TopViaHeader?.Branch == request.Header.Vias.TopViaHeader.Branch && (int)r.Status >= 200) return r;
				}
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
		}
		// Cancellation by the caller surfaces as an exception, not as a null timeout result.
		ct.ThrowIfCancellationRequested();
		return null;
	}
}
