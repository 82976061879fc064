// net48 lacks the options-based, cancellable SslStream handshake and the cancellable TcpListener accept
// that CtiConnection.cs and LocalTapiBridge.cs call; these map them onto the net48 overloads.
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace System.Net.Security;

internal sealed class SslClientAuthenticationOptions
{
    public string TargetHost { get; set; } = "";
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
}

internal static class NetCompat
{
    public static Task AuthenticateAsClientAsync(this SslStream stream, SslClientAuthenticationOptions options, CancellationToken ct)
        => stream.AuthenticateAsClientAsync(options.TargetHost, null, options.EnabledSslProtocols, options.CertificateRevocationCheckMode != X509RevocationMode.NoCheck).WaitAsync(ct);
    public static Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct) => listener.AcceptTcpClientAsync().WaitAsync(ct);
}
