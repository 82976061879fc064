/*
 * Runs LocalAgent end to end against an HttpListener on a free loopback port. The listener serves
 * /asr and /tts and treats every other path as chat, with two turns scripted by counters. Line
 * stands in for the call, its audio and the dispatch at once, recording queued audio and the
 * hangup in a locked log. TalkAsync raises input frames from a separate task, so the agent hears
 * speech and silence over and over. After the agent ends, the test checks the request order, the
 * bearer token and the chat history sent on the second turn. It also checks what the repository
 * stored as conversation and contact.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AnrufPilot.Core;
using Xunit;

namespace AnrufPilot.Tests.Core;

// LocalAgent with a local service answering chat, tts and asr on 127.0.0.1, and a caller who keeps talking.
public class LocalAgentTests
{
    private sealed class Line : ICall, ICallAudio, IDispatch
    {
        /// <summary>
        /// Only InputPcmu is ever raised; Digit never fires.
        /// </summary>
        public event Action<byte[]>? InputPcmu; public event Action<char>? Digit;
        public readonly List<string> Log = [];
        public string Id => "call-7"; public string Caller => "+49 171 7654321";
        /// <summary>
        /// Dispatch reports itself off and SubmitAsync throws, so the conversation must finish
        /// without submitting an order.
        /// </summary>
        public bool Enabled => false; public bool Automatic => false;
        public Task<Order> SubmitAsync(Order order, CancellationToken ct) => throw new InvalidOperationException();
        public Task PlayAsync(Announcement a, CancellationToken ct) => Task.CompletedTask;
        public void ClearDigits() { }
        public Task<char?> WaitDigitAsync(TimeSpan timeout, CancellationToken ct) => Task.FromResult<char?>(null);
        public Task<bool> TransferAsync(string phone, CancellationToken ct) => Task.FromResult(false);
        public Task RunAiAsync(CancellationToken ct) => Task.CompletedTask;
        public void Hangup() { lock (Log) Log.Add("hangup"); }
        /// <summary>
        /// Logs only the size of each queued clip, so the expected log depends on the 320 bytes the
        /// test's tts returns.
        /// </summary>
        public void QueuePcmu(byte[] data, string itemId = "") { lock (Log) Log.Add("audio " + data.Length); }
        public void FlushAudio() { }
        public Task DrainAsync(CancellationToken ct) => Task.CompletedTask;
        public (string ItemId, int PlayedMs) InterruptPlayback() => ("", 0);
        // 200 ms of speech, then 800 ms of µ-law silence, over and over.
        public async Task TalkAsync(CancellationToken ct)
        {
            // A 20 ms tone frame, and 160 bytes of 0xFF, which is µ-law silence and also 20 ms at
            // 8 kHz.
            var loud = TelephonyTests.Tone(440, 0, 20); var quiet = Enumerable.Repeat((byte)0xFF, 160).ToArray();
            // Ten of every fifty frames are tone; a short delay every ten frames paces the loop
            // and gives the agent's tasks time to run.
            for (var i = 0; !ct.IsCancellationRequested; i++) { InputPcmu?.Invoke(i % 50 < 10 ? loud : quiet); if (i % 10 == 0) await Task.Delay(1); }
        }
    }

    [Fact]
    public async Task ConversationCapturesFieldsAndIsStored()
    {
        // Finds a free port the same way as ConnectorTests.FreePort, then hands it to
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var service = new HttpListener(); service.Prefixes.Add($"http://127.0.0.1:{port}/"); service.Start();
        var requests = new List<string>(); int heard = 0, chats = 0;
        var serving = Task.Run(async () =>
        {
            while (service.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener stops, which ends the serving loop.
                try { c = await service.GetContextAsync(); } catch { return; }
                var body = new StreamReader(c.Request.InputStream).ReadToEnd();
                // Each request is recorded as its path, Authorization header and body, in arrival
                // order.
                lock (requests) requests.Add(c.Request.Url!.AbsolutePath + " " + c.Request.Headers["Authorization"] + " " + body);
                var answer = c.Request.Url.AbsolutePath switch
                {
                    "/asr" => heard++ == 0 ? "{\"text\":\"Ich heiße Max Muster\"}" : "{\"text\":\"Das war alles\"}",
                    "/tts" => "{\"pcmu\":\"" + Convert.ToBase64String(new byte[320]) + "\"}",
                    _ => chats++ == 0 ? "{\"action\":\"capture\",\"say\":\"Danke.\",\"fields\":{\"name\":\"Max Muster\",\"fremd\":\"x\"}}"
                        : "{\"action\":\"end\",\"say\":\"Auf Wiederhören.\",\"summary\":\"Name genannt.\"}",
                };
                var bytes = Encoding.UTF8.GetBytes(answer); c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close();
            }
        });
        using var folder = new TempFolder();
        var repo = folder.Repository();
        // The access token must come back as a Bearer header on every request.
        var s = repo.Settings; s.Company = "Taxi Nord"; s.Local.Endpoint = $"http://127.0.0.1:{port}"; s.Local.AccessToken = "geheim";
        var line = new Line(); using var talking = new CancellationTokenSource();
        var talk = Task.Run(() => line.TalkAsync(talking.Token));
        try
        {
            var session = new AssistantSession(s, repo, line, "Anlage 1", "301234");
            using var agent = new LocalAgent(s, repo, line, line, line, session);
            // The 30-second cap turns a stalled agent into a failure instead of a hang.
            await agent.RunAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { talking.Cancel(); service.Stop(); await talk; await serving; }

        Assert.Equal(["audio 320", "audio 320", "audio 320", "hangup"], line.Log);   // greeting, thanks, goodbye
        // The greeting needs only tts; after that, each turn is asr, then chat, then tts.
        Assert.Equal(["/tts", "/asr", "/chat", "/tts", "/asr", "/chat", "/tts"], requests.Select(r => r.Split(' ')[0]));
        Assert.All(requests, r => Assert.Contains("Bearer geheim", r));
        Assert.Contains("Hier spricht der KI-Telefonassistent von Taxi Nord. Wie kann ich Ihnen helfen?", requests[0]);
        // The sixth request is the second chat, and its JSON body starts at the first brace after
        // the path and header.
        var chat = JsonDocument.Parse(requests[5][(requests[5].IndexOf('{'))..]).RootElement;
        // The history holds both caller utterances with the assistant's reply between them, and
        // the greeting is not part of it.
        Assert.Equal(["Ich heiße Max Muster", "Danke.", "Das war alles"], chat.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("content").GetString()));
        var record = repo.GetConversation("call-7")!;
        Assert.Equal(("Abgeschlossen", "Name genannt.", "Max Muster"), (record.State, record.Summary, record.CallerName));
        // Only the name field is stored; the unknown field is dropped.
        Assert.Equal(["name"], record.Fields.Keys);
        // The caller's +49 171 number is found as a contact under its national form 01717654321.
        Assert.Equal("Max Muster", repo.FindContact("01717654321")?.Name);
    }
}
