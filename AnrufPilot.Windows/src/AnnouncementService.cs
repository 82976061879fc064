using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// Announcement audio as G.711 µ-law, 8 kHz mono: the announcement's own WAV file if it has one, else speech
/// from the engine in Ai.AnnouncementEngine ("Lokal" = the local service, "OpenAI" = its speech endpoint,
/// "Windows" = the installed system voices). Generated audio is kept in the folder as "&lt;id&gt;-&lt;hash&gt;.pcmu",
/// the hash covering engine, voice and text, and reused until one of them changes; the throwaway
/// "temporary-benchmark" sample is never kept, so its timing always measures a real generation.
/// </summary>
internal sealed class AnnouncementService(string folder, HttpClient http) : IAnnouncements
{
    public async Task<byte[]> GetPcmuAsync(Announcement a, Settings s, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(a.WavFile)) return WaveAudio.ReadPcmu(File.ReadAllBytes(a.WavFile));
        if (string.IsNullOrWhiteSpace(a.Text)) throw new InvalidOperationException($"Ansage '{a.Name}' hat weder Text noch WAV-Datei.");
        string engine = s.Ai.AnnouncementEngine;
        string voice = engine switch { "Lokal" => $"{s.Local.TtsModel}|{s.Local.Speaker}|{s.Ai.Language}", "OpenAI" => $"{s.Ai.TtsModel}|{s.Ai.Voice}|{s.Ai.VoiceStyle}", _ => s.Ai.WindowsVoice };
        string id = string.Concat(a.Id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        bool keep = a.Id != "temporary-benchmark";
        string file;
        using (var sha = SHA256.Create()) file = Path.Combine(folder, id + "-" + Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(engine + "\n" + voice + "\n" + a.Text)))[..16] + ".pcmu");
        if (keep && File.Exists(file)) return File.ReadAllBytes(file);
        byte[] audio = engine switch
        {
            "Lokal" => await LocalAsync(a.Text, s, ct),
            "OpenAI" => await OpenAiAsync(a.Text, s, ct),
            "Windows" => WindowsOrExplain(a.Text, s.Ai.WindowsVoice),
            _ => throw new InvalidOperationException("Unbekannte Sprachausgabe: " + engine)
        };
        if (audio.Length == 0) throw new InvalidOperationException("Die Sprachausgabe hat kein Audio geliefert.");
        if (!keep) return audio;
        Directory.CreateDirectory(folder);
        foreach (var old in Directory.GetFiles(folder, id + "-*.pcmu")) try { File.Delete(old); } catch (IOException) { }
        File.WriteAllBytes(file + ".tmp", audio);
        File.Move(file + ".tmp", file, true);
        return audio;
    }

    private static async Task<byte[]> LocalAsync(string text, Settings s, CancellationToken ct)
    {
        using var api = new LocalApi(s.Local);
        // The first request may still be loading the voice model, so it gets far longer than a live turn.
        var reply = await api.JsonAsync(LocalApi.Speech, new { text, model = s.Local.TtsModel, speaker = s.Local.Speaker, language = s.Ai.Language }, TimeSpan.FromMinutes(5), ct);
        return Convert.FromBase64String(reply.TryGetProperty("pcmu", out var pcmu) ? pcmu.GetString() ?? "" : "");
    }

    private async Task<byte[]> OpenAiAsync(string text, Settings s, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(s.Ai.ApiKey)) throw new InvalidOperationException("OpenAI-API-Schlüssel fehlt (KI & Wissen).");
        using var request = new HttpRequestMessage(HttpMethod.Post, s.Ai.ApiBase + "audio/speech")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { model = s.Ai.TtsModel, voice = s.Ai.Voice, input = text, instructions = s.Ai.VoiceStyle, response_format = "wav" }), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.Ai.ApiKey);
        using var response = await http.SendAsync(request, ct);
        var body = await response.Content.ReadAsByteArrayAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"OpenAI-Sprachausgabe: HTTP {(int)response.StatusCode} {CallDiagnostics.Clip(Encoding.UTF8.GetString(body))}");
        return WaveAudio.ReadPcmu(body);
    }

    private static byte[] WindowsOrExplain(string text, string voice)
    {
        try { return WindowsSpeech(text, voice); }
        catch (Exception ex) when (ex is FileNotFoundException or TypeLoadException or PlatformNotSupportedException or DllNotFoundException)
        { throw new InvalidOperationException("Windows-Sprachausgabe ist auf diesem System nicht verfügbar. Unter Ansagen 'Lokal' oder 'OpenAI' wählen oder eine eigene WAV-Datei verwenden."); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] WindowsSpeech(string text, string voice)
    {
        using var synthesizer = new System.Speech.Synthesis.SpeechSynthesizer();
        if (!string.IsNullOrWhiteSpace(voice)) synthesizer.SelectVoice(voice);
        using var wave = new MemoryStream();
        synthesizer.SetOutputToWaveStream(wave);
        synthesizer.Speak(text);
        synthesizer.SetOutputToNull();
        return WaveAudio.ReadPcmu(wave.ToArray());
    }

    /// <summary>
    /// Installed Windows voices; throws where there are none to list (the Ansagen page catches it).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerable<string> Voices()
    {
        using var synthesizer = new System.Speech.Synthesis.SpeechSynthesizer();
        // No lambdas over System.Speech types here: they would sit in the class's shared closure type, which Mono
        // then cannot load without System.Speech, and every announcement (WAV files too) would fail.
        var names = new List<string>(); foreach (var v in synthesizer.GetInstalledVoices()) if (v.Enabled) names.Add(v.VoiceInfo.Name); return names;
    }
}
