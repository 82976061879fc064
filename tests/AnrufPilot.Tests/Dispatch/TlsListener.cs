/*
 * Provides an HTTPS endpoint on a loopback port chosen by the OS for tests. AcceptAsync loops over
 * incoming TCP connections and serves each one on its own task through ServeAsync. ServeAsync
 * completes a TLS 1.2 handshake, reads the request head byte by byte up to the blank line, then
 * reads Content-Length bytes of body. It records the request as a Seen and writes back the answer
 * function's status and JSON, closing the connection. Requests is filled by concurrent connection
 * tasks and read by the test. Dispose stops the listener, which ends the accept loop.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AnrufPilot.Tests.Dispatch;

/// <summary>
/// Header names are stored lower-case, so Header lower-cases its argument. A missing header yields
/// "".
/// </summary>
internal sealed record Seen(string Method, string Path, Dictionary<string, string> Headers, string Body)
{
    public string Header(string name) => Headers.TryGetValue(name.ToLowerInvariant(), out var v) ? v : "";
}

/// <summary>
/// A local HTTPS endpoint on 127.0.0.1 (random free port) with a self-signed test certificate (CN and IP 127.0.0.1).
/// Every request is recorded and answered by the given function with a status code and a JSON body.
/// </summary>
internal sealed class TlsListener : IDisposable
{
    /// <summary>
    /// Certificate bytes in base64, loaded once per listener below.
    /// </summary>
    private const string Pfx = "MIIJWQIBAzCCCR8GCSqGSIb3DQEHAaCCCRAEggkMMIIJCDCCA78GCSqGSIb3DQEHBqCCA7AwggOsAgEAMIIDpQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQYwDgQIB/zMui7CV58CAggAgIIDeLQl873MvVeiaDIXq85jeL/sEaQB2FEmZ9H349iUd9oP89unU4vIbS62M2V3TfL85OQ7HB7rO6k0SA4Ok8QyVFguaKfxs65oA8nmr7v3rhGonnZaLcnPMTd6ICrI2RC7jrmTOxtRFBaDEWEgMUU4jmHw7hQ/RsTn/0ouTlkQbV8xXSjml7Jkju2m0Bmp9D++GFG/oy9pl+PnINXf+eLgquwBQsYAptbZZg37Q4EMXQIZ1B1/RNQHpbHfLpt50cLDmjnR36TOIMjxj6RXVQ66jy9FfZXHw6xsVajz32DhtfVxrPAJMMsoIRG8ZBOKBMfHi7PN/8PU4fwH3Pn5TX8aoNh7AL0452LxToDhrTO0b32rL5mgTs6kgsCjPWxrT03OIBAPZRkaUs4rxL/129QQ2MjIfvwhABJUBHtmrlH2yqyycqjTXelHrjAsy7sjtk+h8ibj9PWhHealRH4RfR1Jt7B4xvFZ8Dh3CcW2sS8vzkvfFoDb9HLfyBfSqk5TI1/Ue6Qb6ykNcLl73ZO58dRw3b2eloL7tiWlUq7d7NOPvHyhR2K3wO9bO95QmJ0NyJN1E5qT/gDK2Iig17MXNIfKJcdTl7xrcc72kAjCTg/TmbVqQxNo8ao94uEdK8t6qT3StVFYg9+9NKjVtt2seeoYJP7/wO8QNt3GHPs7d+4GJtlD/lI7NT/I780ZzX/3+XdMMv+nkDCjRUwuCPn6oco2JOjuhFzVO68ogD/jcrlWrsQVuxtJ+8Z6pQ4IWBOhyMugqu9vW1HH/Wig0I7xTUA+rPgv5FdNeOQnGp6M2GPrg4afhRU1NQSTg+v39iwMujCgp/B7wOlZvNOd6v0U1dmiPD944gz2eGgU6FbjoVcVuz604Mgi00kx9lNgGCcwBExbSXkICtHI2Ger2oJjLxd8yalrbbYp/k9Ql4l+nbVlV/xWALwYQZE8QtUtYZPpgDA3Qn+jSNQIf3b4h4ww5A9M7Uz6AjTS3F8GQQLJBe8MVqKRztgJTgZzJaB4anQsKpQmqJlIcwl4hbcEgwQieQWsRSvBQVRiY0cd0V6+5SZabHwSGJ91FjbmqB8SoRuPl69Mok3nPvDdsj0CRQWrUKHO7XprisCLfPGxWcXGM72mrIhklbBo30QtATVJrSRl/xRzBek/ogmtmWEkOF9iy3fpbOP+aoMn4xz5izCCBUEGCSqGSIb3DQEHAaCCBTIEggUuMIIFKjCCBSYGCyqGSIb3DQEMCgECoIIE7jCCBOowHAYKKoZIhvcNAQwBAzAOBAiyH7SQ3A+6+gICCAAEggTIxvydoew+Muu0W9Ka7mPt+WpC92hmg1alcQR+VWrO0cA6dE7f33VB0CC5eOcifKfmb8yo9V6YeoKqaJsVaTz8kaG31gtmUXMFXK6u3w2Sb4pDkrAYfxw26gjWD/CFyk+RfzAGV+UYUU3eIkknKwJyu8fmQHGj7l4r65LjNZF02EXQbv3e0dDi7CT9GOLVNolgLoAnxcO8GsSgzqj8hkpO2UmFGKsSavIBvbrjp9w8onCgi1+zXHh0EGyWDajEejwZ28SNz61lVseDhZT4kISRVoUw0YIWEuxNfCi/sxShGTK0Fl6fAqLNx8SWICYVt/Gt2tO1ifKUJmb10hbOtxJ/WNMLPWZG6GtQQ7v1MWza+FGNTKR8hk4iV/WQA/nYbpZgYlDyu2zu3M2/UT2CQyp6Lf0uh1E7ld64mykwFPE/kapNHxYed/CkK4Chegln90Y68nsgoPihWNP45uBxF6tos4fgyXy0ftpZhhS/p5sZ+IHk6rOKp4RhLzNI8sk+ESCv7KFG66ZA8ed896AyEhTC+zIIIGsPt3VYbrHq74siJ1z7diRV8fuaIzAVw2rzM0UEEPG4NTJJP1OFCKtp3H6O1J8ogSr7gR88Qr88gWDaLNluJkrKF8ECLaQ9DjRelmrohmagRYG7qnT02srZMUpn+k+4bgZk6+0ko5wRV1dvu+mt3Z/UjnRgJEIpDLlJi2gawwSXOV4ecN3TtUpYeGpquBn96JzbCBOB+/beGg5LAf9NDlkCt1jEktVOII+DVIJeOQBR1GQeudg/rlU1QouuEppToSkDlrW1QXfXhTnKtzbbQu/EIVsudJTVWdDV5m+7ARca998Pz+bk/zTtH5oTkb9KAsLMo9lf1Z+6su7tH4zd3WyqrYYiwQ3RWfzsQ+rCSy0uO0XFHP9GoqBVsm0gp06flSSfNhvgCWwv+XQdStAT7YRnChIM2eW41ewo09Tpi1k50CvgkieHDCxmfL4xpExDvvXz4iv8BE6bk53ZntrLJ89axe02aJRxZBtVLF9Pz+gk97JTKNVHw6fTRlXfWwqvBh3mHsGmifg3XhVD7PIiE49ytMpff1rTqk3qBHKTKhYb1VYbitqF8rgcheHNbc7ywLNZf8MCYXzO9HnmRZLxoAXvDiXuSewl8QWqxUrsN0TwNMPt6Ldvj1S4WQjGHThHtHnKEKfs423PQDq9BjOIy12xbEA4NHBIWCqhLxNHy0jWJ53uWUsQ1gW1cTMlTK6whCLyxgtY7YaGtkpRua3N7r41e3Jg6NSs0E5oTSwu73aKBDnt1gOoMIZDShC6u7P+emVrfvwVdwJbj6cIFdPY0wN2FBfGvTWwM5IFNdGIb9LQwvE5Bkw2bqhNS7UZ043ygRPud34EoDb77bzNRho8niE7HieM7owvak4mGk83tiQM1at3Biv62w0xHujHEltqS78zUcwBR4ItlOo4cyIQJiHBrCubsU0SrJMASglk0TtTeGiM2efnkJrO9MZYBJBjcNe1Wt/1EtaT0ctK1laSN5k6/r8pRtqrNGy3sCCg80ltjC9lcwv+AZKpd62Sos3DqnXOuMymQl0mWq8DqrKon2qQSM24l6uymvKC8/NT996BCyWIIYbWPnWPiNu9N2j7Ygz1yFzUMSUwIwYJKoZIhvcNAQkVMRYEFGnI+YOHz3FqgkUVcbLRNjPQ85xuMDEwITAJBgUrDgMCGgUABBSimdgC09wNYaqvNWcm3iCbBSl02wQINiTf8/bJgVMCAggA";
    /// <summary>
    /// Port 0 lets the OS pick a free port. Url reads the real port after Start.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 certificate = new(Convert.FromBase64String(Pfx), "");
    private readonly Func<Seen, (int Status, string Body)> answer;
    public readonly List<Seen> Requests = [];

    /// <summary>
    /// The listener is started before the accept loop begins, and the loop's task is discarded.
    /// </summary>
    public TlsListener(Func<Seen, (int, string)> answer) { this.answer = answer; listener.Start(); _ = AcceptAsync(); }
    public string Thumbprint => certificate.Thumbprint;
    public string Url => "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>A client that accepts this listener's certificate (test only; the product validates normally).</summary>
    public HttpClient Client() => new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.GetCertHashString() == Thumbprint }) { Timeout = TimeSpan.FromSeconds(10) };

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            // Accepting throws once Dispose has stopped the listener, and returning then ends the
            // loop.
            try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
            // An IOException from a dropped connection is swallowed. The client is always
            // disposed.
            _ = Task.Run(async () => { try { await ServeAsync(client); } catch (IOException) { } finally { client.Dispose(); } });
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var ssl = new SslStream(client.GetStream());
        // No client certificate is requested, only TLS 1.2 is offered, and revocation is not
        // checked.
        await ssl.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
        var head = new List<byte>();
        // Reading single bytes until the last four are CR LF CR LF makes sure no body byte is
        // consumed before the body read below.
        while (head.Count < 4 || Encoding.ASCII.GetString(head.ToArray(), head.Count - 4, 4) != "\r\n\r\n")
        {
            // If the client closes before the head ends, nothing is recorded or answered.
            var b = ssl.ReadByte(); if (b < 0) return; head.Add((byte)b);
        }
        // RemoveEmptyEntries drops the empty entries left by the blank line at the end of the
        // head.
        var lines = Encoding.UTF8.GetString(head.ToArray()).Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries);
        // Each header is split at its first colon only, so values containing colons stay whole.
        var headers = lines.Skip(1).Select(l => l.Split([':'], 2)).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
        // A client sending Expect: 100-continue may hold back the body until this interim answer
        // arrives.
        if (headers.TryGetValue("expect", out var expect) && expect.Contains("100")) await Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
        // Without Content-Length the body is empty.
        var body = new byte[headers.TryGetValue("content-length", out var n) ? int.Parse(n) : 0];
        // Loops until the whole body has arrived. A close before that ends the exchange without a
        // record.
        for (int read = 0; read < body.Length;) { var r = await ssl.ReadAsync(body, read, body.Length - read); if (r == 0) return; read += r; }
        // The method and path are the first two space-separated parts of the request line, for
        // example POST and /auftrag.
        var seen = new Seen(lines[0].Split(' ')[0], lines[0].Split(' ')[1], headers, Encoding.UTF8.GetString(body));
        // Connection tasks run concurrently, so adding to the shared list is locked.
        lock (Requests) Requests.Add(seen);
        var (status, json) = answer(seen);
        var bytes = Encoding.UTF8.GetBytes(json);
        // Connection: close tells the client not to reuse the connection, since each connection
        // serves exactly one request.
        await Write(ssl, $"HTTP/1.1 {status} Antwort\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        await ssl.WriteAsync(bytes, 0, bytes.Length);
        await ssl.FlushAsync();
    }

    private static Task Write(Stream s, string text) { var b = Encoding.ASCII.GetBytes(text); return s.WriteAsync(b, 0, b.Length); }

    public void Dispose() { listener.Stop(); certificate.Dispose(); }
}
