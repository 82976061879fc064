// net48 lacks the options-based, cancellable SslStream server handshake and the cancellable TcpListener accept
// that CtiHubServer.cs calls; these map them onto the net48 overloads.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace AnrufPilot.Windows;

internal sealed class SslServerAuthenticationOptions
{
    public X509Certificate? ServerCertificate { get; set; }
    public bool ClientCertificateRequired { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
}

internal static class NetCompat
{
    public static Task AuthenticateAsServerAsync(this SslStream stream, SslServerAuthenticationOptions options, CancellationToken ct)
        => stream.AuthenticateAsServerAsync(options.ServerCertificate, options.ClientCertificateRequired, options.EnabledSslProtocols, options.CertificateRevocationCheckMode != X509RevocationMode.NoCheck).WaitAsync(ct);
    public static Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct) => listener.AcceptTcpClientAsync().WaitAsync(ct);
}
