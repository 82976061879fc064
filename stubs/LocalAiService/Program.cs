// STAND-IN for the local speech and language service at Settings.Local.Endpoint ("Sprachdienst installieren" downloads
// the real one from the internet; it is not here). Plain HTTP; each endpoint takes a JSON POST and answers JSON, audio
// as base64 G.711 µ-law, 8 kHz mono, as LocalApi (005 LocalAgent.cs) describes:
//   tts  {text, language, model, speaker} -> {pcmu}   speech from Debian's espeak-ng (voice from the language); model
//        and speaker are accepted and ignored.
//   asr  {pcmu} -> {text}   recognises only sentences this service has spoken itself since it started: the loudness
//        curve (20 ms steps) of the audio is compared with that of every text it synthesised; the best match with a
//        correlation of at least 0.9 is the text, otherwise the text is empty.
//   chat {system, messages} -> {action, say, ...}   fixed keyword rules on the caller's last sentence (see Chat below);
//        the model is ignored.
// With a token (--token or ANRUFPILOT_TOKEN) every request must carry "Authorization: Bearer <token>".
// Start: mono LocalAiService.exe [--endpoint http://127.0.0.1:8765/] [--token T]
//        (LocalRuntime's start.sh passes ANRUFPILOT_HOST, ANRUFPILOT_PORT and ANRUFPILOT_TOKEN instead)
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AnrufPilot.Core;

string Arg(string name) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : ""; }
var endpoint = Arg("--endpoint") is { Length: > 0 } e ? e : Environment.GetEnvironmentVariable("ANRUFPILOT_PORT") is { Length: > 0 } port
    ? $"http://{Environment.GetEnvironmentVariable("ANRUFPILOT_HOST") ?? "127.0.0.1"}:{port}/" : "http://127.0.0.1:8765/";
var token = Arg("--token") is { Length: > 0 } t ? t : Environment.GetEnvironmentVariable("ANRUFPILOT_TOKEN") ?? "";
var spoken = new Dictionary<string, double[]>();
using var listener = new HttpListener();
listener.Prefixes.Add(endpoint.TrimEnd('/') + "/");
listener.Start();
Console.WriteLine($"Lokaler Sprachdienst (Stand-in) hört auf {endpoint}{(token.Length > 0 ? " mit Zugriffstoken" : "")}");
while (true)
{
    var context = listener.GetContext();
    _ = Task.Run(() => Serve(context));
}

void Serve(HttpListenerContext c)
{
    int code = 200; string answer;
    try
    {
        var path = c.Request.Url!.AbsolutePath.Trim('/');
        if (token.Length > 0 && c.Request.Headers["Authorization"] != "Bearer " + token) { code = 401; answer = "{\"error\":\"unauthorized\"}"; }
        else if (c.Request.HttpMethod != "POST") { code = 405; answer = "{\"error\":\"POST erwartet\"}"; }
        else
        {
            var body = JsonNode.Parse(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd())!.AsObject();
            var reply = path switch
            {
                LocalApi.Speech => Speak((string?)body["text"] ?? "", (string?)body["language"] ?? "de-DE"),
                LocalApi.Transcription => Hear(Convert.FromBase64String((string?)body["pcmu"] ?? "")),
                LocalApi.Chat => Chat((string?)body["system"] ?? "", body["messages"]?.AsArray().Select(m => ((string?)m?["role"] ?? "", (string?)m?["content"] ?? "")).ToList() ?? []),
                _ => null
            };
            if (reply is null) { code = 404; answer = "{\"error\":\"unbekannter Endpunkt\"}"; }
            else answer = reply.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.HttpMethod} /{path} -> {code} {CallDiagnostics.Clip(answer.Contains("\"pcmu\"") ? "(Audio)" : answer, 200)}");
    }
    catch (Exception ex) { code = 500; answer = JsonSerializer.Serialize(new { error = ex.Message }); Console.WriteLine("Fehler: " + ex.Message); }
    var bytes = Encoding.UTF8.GetBytes(answer);
    c.Response.StatusCode = code; c.Response.ContentType = "application/json";
    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
    c.Response.Close();
}

// espeak-ng writes 16-bit PCM WAV (22050 Hz); each 8 kHz sample is the mean of the source samples it covers.
JsonObject Speak(string text, string language)
{
    var voice = language.Equals("en-US", StringComparison.OrdinalIgnoreCase) ? "en-us" : language.Split('-')[0].ToLowerInvariant();
    var info = new ProcessStartInfo("espeak-ng", "-v " + voice + " -b 1 --stdout") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
    using var process = Process.Start(info)!;
    using (var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false))) input.Write(text);
    using var wave = new MemoryStream(); process.StandardOutput.BaseStream.CopyTo(wave); process.WaitForExit();
    var w = wave.ToArray();
    if (w.Length < 44) throw new InvalidOperationException("espeak-ng hat kein Audio geliefert.");
    int rate = BitConverter.ToInt32(w, 24), samples = (w.Length - 44) / 2, count = (int)((long)samples * 8000 / rate);
    var pcmu = new byte[count];
    for (int k = 0; k < count; k++)
    {
        int from = (int)((long)k * rate / 8000), to = Math.Max(from + 1, Math.Min(samples, (int)((long)(k + 1) * rate / 8000)));
        long sum = 0; for (int i = from; i < to; i++) sum += BitConverter.ToInt16(w, 44 + i * 2);
        pcmu[k] = G711.ToMu((short)(sum / (to - from)));
    }
    lock (spoken) spoken[text] = Loudness(pcmu);
    return new JsonObject { ["pcmu"] = Convert.ToBase64String(pcmu) };
}

// Mean level per 20 ms, without the quiet start and end (below 5 % of the loudest step).
static double[] Loudness(byte[] pcmu)
{
    var steps = Enumerable.Range(0, pcmu.Length / 160).Select(f => Enumerable.Range(f * 160, 160).Average(i => Math.Abs((int)G711.FromMu(pcmu[i])))).ToArray();
    if (steps.Length == 0) return steps;
    var floor = steps.Max() * 0.05;
    int first = Array.FindIndex(steps, x => x > floor), last = Array.FindLastIndex(steps, x => x > floor);
    return steps.Skip(first).Take(last - first + 1).ToArray();
}

JsonObject Hear(byte[] pcmu)
{
    var heard = Loudness(pcmu);
    string best = ""; double bestScore = 0.9;
    lock (spoken)
        foreach (var (text, curve) in spoken)
        {
            if (heard.Length < curve.Length * 0.8 || heard.Length > curve.Length * 1.25) continue;
            // The caller's side may start a few steps later or earlier (its own noise threshold).
            for (int shift = -5; shift <= 5; shift++)
            {
                var pairs = Enumerable.Range(0, heard.Length).Where(i => i + shift >= 0 && i + shift < curve.Length).Select(i => (heard[i], curve[i + shift])).ToList();
                var score = Correlation(pairs);
                if (score > bestScore) { bestScore = score; best = text; }
            }
        }
    return new JsonObject { ["text"] = best };
}

static double Correlation(List<(double A, double B)> pairs)
{
    if (pairs.Count < 5) return 0;
    double ma = pairs.Average(p => p.A), mb = pairs.Average(p => p.B), ab = 0, aa = 0, bb = 0;
    foreach (var (a, b) in pairs) { ab += (a - ma) * (b - mb); aa += (a - ma) * (a - ma); bb += (b - mb) * (b - mb); }
    return aa == 0 || bb == 0 ? 0 : ab / Math.Sqrt(aa * bb);
}

// Rules, first match wins, on the caller's last sentence:
//   goodbye ("tschüss", "wiederhören", "das war alles")  -> end, summary = the caller's sentences
//   "zentrale", "mitarbeiter", "verbinden"                -> transfer
//   "rückruf", "zurückrufen", "rufen … zurück"             -> callback with the name the caller gave ("ich heiße …",
//        "mein name ist …") and a number he said (5 or more digits) or the number from the instructions; without a
//        name: ask for it
//   "taxi", "fahrt" in the last sentence, or in an earlier one when the last gives "von …", "nach …" or "um <hour>"
//        -> booking with the name as for the callback, a number said (not a house number with its zip) or the number
//        from the instructions, pickup "von <street> <number>[,] [<zip>] <city>", destination "nach …", pickup_time today
//        "um HH[:mm]" (left out without a time), passengers "<n> personen|fahrgäste|leute" (else 1); without pickup
//        or destination: ask for it
//   "ich heiße …", "mein name ist …"                      -> capture {name}
//   the name of a command listed in the instructions      -> command (confirmed when the sentence holds "ja")
//   knowledge in the instructions                          -> speak it
//   otherwise                                               -> speak, repeating what was understood
static JsonObject Chat(string system, List<(string Role, string Content)> messages)
{
    var said = messages.Where(m => m.Role == "user").Select(m => m.Content).ToList();
    var last = said.LastOrDefault() ?? ""; var l = last.ToLowerInvariant();
    string? Name() => said.Select(s => Regex.Match(s, @"(?:ich heiße|mein name ist)\s+([\p{L} .-]+?)\s*[.,!?]*$", RegexOptions.IgnoreCase)).LastOrDefault(m => m.Success)?.Groups[1].Value.Trim();
    JsonObject Say(string action, string say) => new() { ["action"] = action, ["say"] = say };
    string Phone(IEnumerable<string> sentences)
    {
        var phone = sentences.Select(s => Regex.Match(s, @"\+?\d[\d /-]{4,}\d")).LastOrDefault(m => m.Success)?.Value
            ?? Regex.Match(system, @"Anrufernummer: ([^.]+)\.").Groups[1].Value;
        return phone == "unterdrückt" ? "" : phone;
    }
    Match? Last(string pattern) => said.Select(s => Regex.Match(s, pattern, RegexOptions.IgnoreCase)).LastOrDefault(m => m.Success);
    static JsonObject Address(string text)
    {
        var a = Regex.Match(text, @"^(.+?)\s+(\d+[a-z]?)\b,?\s*(\d{5})?\s*([^.,!?]*?)(?:\s+für\s.*|[.,!?].*)?$", RegexOptions.IgnoreCase);
        return new() { ["street"] = a.Success ? a.Groups[1].Value : text, ["house_number"] = a.Groups[2].Value, ["city"] = a.Groups[4].Value, ["zip"] = a.Groups[3].Value };
    }
    if (new[] { "tschüss", "wiederhören", "das war alles" }.Any(l.Contains))
    { var end = Say("end", "Vielen Dank für Ihren Anruf. Auf Wiederhören."); end["summary"] = "Anrufer: " + string.Join(" ", said); return end; }
    if (new[] { "zentrale", "mitarbeiter", "verbinden" }.Any(l.Contains)) return Say("transfer", "Einen Moment, ich verbinde Sie mit der Zentrale.");
    if (Regex.IsMatch(l, @"rückruf|zurückruf|ruf\w* .*zurück"))
    {
        var name = Name();
        if (name is null) return Say("speak", "Gern. Wie ist Ihr Name?");
        var callback = Say("callback", $"Danke, {name}. Ihr Rückrufwunsch ist notiert.");
        callback["name"] = name; callback["phone"] = Phone(said); callback["reason"] = last;
        return callback;
    }
    if (said.Any(s => Regex.IsMatch(s, "taxi|fahrt", RegexOptions.IgnoreCase)) && Regex.IsMatch(l, @"taxi|fahrt|\b(?:von|nach)\s|\bum\s+\d"))
    {
        var from = Last(@"\bvon\s+(.+?)(?=\s+nach\s|\s+um\s+\d|[\s.!?]*$)")?.Groups[1].Value;
        var to = Last(@"\bnach\s+(.+?)(?=\s+von\s|\s+um\s+\d|[\s.!?]*$)")?.Groups[1].Value;
        if (from is null) return Say("speak", "Gern. Von wo sollen wir Sie abholen?");
        if (to is null) return Say("speak", "Wohin möchten Sie fahren?");
        var booking = Say("booking", "Gern, ich nehme Ihre Fahrt auf.");
        booking["name"] = Name() ?? ""; booking["phone"] = Phone(said.Select(s => Regex.Replace(s, @"\d+[a-z]?,?\s+\d{5}\b", " ")));
        if (Last(@"\bum\s+(\d{1,2})(?:[:.](\d{2}))?") is { } time)
            booking["pickup_time"] = DateTime.Today.AddHours(int.Parse(time.Groups[1].Value)).AddMinutes(time.Groups[2].Success ? int.Parse(time.Groups[2].Value) : 0).ToString("yyyy-MM-ddTHH:mm", System.Globalization.CultureInfo.InvariantCulture);
        booking["passengers"] = Last(@"(\d+)\s+(?:personen|fahrgäste|leute)") is { } persons ? int.Parse(persons.Groups[1].Value) : 1;
        booking["note"] = ""; booking["pickup"] = Address(from); booking["destination"] = Address(to);
        return booking;
    }
    if (Name() is { } given && Regex.IsMatch(last, "ich heiße|mein name ist", RegexOptions.IgnoreCase))
    { var capture = Say("capture", $"Danke, {given}. Wie kann ich Ihnen helfen?"); capture["fields"] = new JsonObject { ["name"] = given }; return capture; }
    const string CommandList = "(command_id: Name, wann): ", Knowledge = "Freigegebenes Wissen zur letzten Frage:\n";
    var commands = system.IndexOf(CommandList, StringComparison.Ordinal);
    foreach (Match m in Regex.Matches(commands < 0 ? "" : system.Substring(commands + CommandList.Length), @"(?:^|\| )([^:|]+): ([^,|]+),"))
        if (l.Contains(m.Groups[2].Value.Trim().ToLowerInvariant()))
        {
            var command = Say("command", "Einen Moment bitte."); command["command_id"] = m.Groups[1].Value.Trim(); command["note"] = last;
            command["confirmed"] = Regex.IsMatch(l, @"\bja\b"); return command;
        }
    var knowledge = system.IndexOf(Knowledge, StringComparison.Ordinal);
    if (knowledge >= 0) { var entry = system.Substring(knowledge + Knowledge.Length).Split('\n')[0]; return Say("speak", entry.Substring(entry.IndexOf(": ", StringComparison.Ordinal) + 2).Trim()); }
    return Say("speak", $"Ich habe verstanden: {last} Was kann ich noch für Sie tun?");
}
