/*
 * Tests AnnouncementService against files in a temporary folder and against LocalService, an
 * HttpListener fake of the speech engine that answers with a caller-supplied function and records
 * every request. An own WAV file is turned into 8 kHz mu-law and checked against what WaveAudio
 * writes and reads back. For the local engine, the request count shows when speech is cached and
 * when it is fetched again. The last test only checks the refusal messages of engines that cannot
 * work in this setup.
 */
using System.Net;
using System.Text;
using AnrufPilot.Core;
using AnrufPilot.Tests.Core;
using AnrufPilot.Windows;
using Xunit;

namespace AnrufPilot.Tests.Ai;

/// <summary>A local speech service on 127.0.0.1 that answers every request with answer(path, body); requests are kept.</summary>
internal sealed class LocalService : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly List<(string Path, string Auth, string Body)> Requests = [];
    public string Endpoint { get; }
    public LocalService(Func<string, string, string> answer)
    {
        // Binding a TcpListener to port 0 lets the system pick a free loopback port; it is
        // released at once so the HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); probe.Start(); Endpoint = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
        listener.Prefixes.Add(Endpoint); listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                // Dispose stops the listener, which makes GetContextAsync throw and ends this
                // loop.
                try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
                var body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd(); var path = c.Request.Url!.AbsolutePath.Trim('/');
                // The lock covers additions made by this background loop.
                lock (Requests) Requests.Add((path, c.Request.Headers["Authorization"] ?? "", body));
                var bytes = Encoding.UTF8.GetBytes(answer(path, body));
                c.Response.ContentType = "application/json"; c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close();
            }
        });
    }
    /// <summary>
    /// The pcmu field holds base64 of bytes copies of value; the default 320 bytes is 40 ms at 8000
    /// mu-law bytes per second.
    /// </summary>
    public static string Speech(byte value, int bytes = 320) => "{\"pcmu\":\"" + Convert.ToBase64String(Enumerable.Repeat(value, bytes).ToArray()) + "\"}";
    /// <summary>
    /// ObjectDisposedException is swallowed so a second Dispose does no harm.
    /// </summary>
    public void Dispose() { try { listener.Stop(); } catch (ObjectDisposedException) { } }
}

// AnnouncementService: own WAV file first, else the engine's speech, kept in the folder and reused.
public class AnnouncementTests
{
    /// <summary>
    /// Builds a 16-bit PCM RIFF file with a 44-byte header and a 440 Hz sine of amplitude 8000 on
    /// every channel. For example, 44100 Hz, 2 channels and 0.5 s give 22050 frames, 88200 data
    /// bytes and a RIFF size of 88236.
    /// </summary>
    private static byte[] Wave(int rate, short channels, double seconds)
    {
        using var ms = new MemoryStream(); using var w = new BinaryWriter(ms);
        int frames = (int)(rate * seconds);
        // The RIFF size counts everything after its own field: the 36 header bytes that follow
        // plus the data.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * channels * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write(channels); w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * channels * 2);
        for (int f = 0; f < frames; f++) for (int c = 0; c < channels; c++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * f / rate)));
        return ms.ToArray();
    }

    [Fact]
    public async Task OwnWaveFileIsTelephoneAudioAndPlaysBackAsPcm()
    {
        using var dir = new TempFolder(); Directory.CreateDirectory(dir.Path);
        var file = Path.Combine(dir.Path, "eigen.wav"); File.WriteAllBytes(file, Wave(44100, 2, 0.5));
        var s = new Settings(); s.Local.Endpoint = "http://127.0.0.1:9/"; // the text engine must not be asked
        var pcmu = await new AnnouncementService(dir.Path, new HttpClient()).GetPcmuAsync(new Announcement { Id = "a", Text = "Hallo", WavFile = file }, s, CancellationToken.None);
        Assert.Equal(4000, pcmu.Length); // 0.5 s at 8 kHz
        Assert.InRange(pcmu.Average(b => Math.Abs((int)G711.FromMu(b))), 4500, 5700); // the tone's mean level (8000 · 2/π)
        // What SoundPlayer gets: 16-bit PCM, mono, 8 kHz, and the same telephone audio when read back.
        var wave = WaveAudio.ToWave(pcmu);
        // Header offsets 20, 22, 24, 34 and 40 hold format tag (1 for PCM), channels, sample rate,
        // bits per sample and data length. 4000 mu-law bytes become 4000 16-bit samples, or 8000
        // data bytes.
        Assert.Equal((1, 1, 8000, 16, 8000), (BitConverter.ToInt16(wave, 20), BitConverter.ToInt16(wave, 22), BitConverter.ToInt32(wave, 24), BitConverter.ToInt16(wave, 34), BitConverter.ToInt32(wave, 40)));
        // Decoded values are compared, so any mu-law code that decodes to the same level also
        // passes.
        Assert.Equal(pcmu.Select(G711.FromMu), WaveAudio.ReadPcmu(wave).Select(G711.FromMu));
    }

    [Fact]
    public async Task LocalEngineSpeaksOnceAndTheResultIsReused()
    {
        using var dir = new TempFolder(); using var service = new LocalService((_, _) => LocalService.Speech(0x22));
        var s = new Settings(); s.Local.Endpoint = service.Endpoint; s.Local.AccessToken = "tok"; s.Local.Speaker = "Ryan";
        var speech = new AnnouncementService(dir.Path, new HttpClient());
        var a = new Announcement { Id = "menue", Text = "Drücken Sie die Eins." };
        Task<byte[]> Get(Announcement x) => speech.GetPcmuAsync(x, s, CancellationToken.None);
        // The fake engine returns 320 bytes of 0x22, decoded from its base64 reply.
        Assert.Equal(Enumerable.Repeat((byte)0x22, 320), await Get(a));
        await Get(a);
        // The second call was served from the folder, since the service saw only one request.
        var (path, auth, body) = Assert.Single(service.Requests);
        // The token from Settings.Local.AccessToken is sent as a Bearer Authorization header to
        // the tts path.
        Assert.Equal(("tts", "Bearer tok"), (path, auth));
        using (var sent = System.Text.Json.JsonDocument.Parse(body))
            Assert.Equal(("Drücken Sie die Eins.", "Ryan", "de-DE"), (sent.RootElement.GetProperty("text").GetString(), sent.RootElement.GetProperty("speaker").GetString(), sent.RootElement.GetProperty("language").GetString()));
        a.Text = "Drücken Sie die Zwei."; await Get(a); // a new text is spoken again and replaces the kept audio
        // Only one file matches the announcement's id prefix, so the audio for the old text was
        // removed.
        Assert.Single(Directory.GetFiles(dir.Path, "menue-*.pcmu"));
        var sample = new Announcement { Id = "temporary-benchmark", Text = "Probe" }; await Get(sample); await Get(sample); // the speed sample is never kept
        // There are four requests: one for the first text, one for the changed text, and two for
        // the sample, which is fetched on each call.
        Assert.Equal(4, service.Requests.Count);
        Assert.Empty(Directory.GetFiles(dir.Path, "temporary-benchmark*"));
    }

    [Fact]
    public async Task EnginesThatCannotSpeakHereSayWhy()
    {
        using var dir = new TempFolder();
        var speech = new AnnouncementService(dir.Path, new HttpClient());
        // Each refusal uses fresh default settings that change only the engine, and yields the
        // message of the InvalidOperationException thrown.
        async Task<string> Refusal(string engine) { var s = new Settings(); s.Ai.AnnouncementEngine = engine; return (await Assert.ThrowsAsync<InvalidOperationException>(() => speech.GetPcmuAsync(new Announcement { Id = "x", Text = "Hallo" }, s, CancellationToken.None))).Message; }
        Assert.StartsWith("OpenAI-API-Schlüssel fehlt", await Refusal("OpenAI"));
        // The Windows engine is checked only when running on Mono, which is detected by the
        // Mono.Runtime type being present.
        if (Type.GetType("Mono.Runtime") is not null) Assert.StartsWith("Windows-Sprachausgabe ist auf diesem System nicht verfügbar", await Refusal("Windows"));
    }
}
