using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// The CTI hub's TLS identity: a self-signed certificate in the current user's certificate store, found by the
/// thumbprint kept in CtiServerSettings. Workstations pin its fingerprint, the uppercase hex SHA-256 of the raw
/// certificate, exactly as the CTI client computes it.
/// </summary>
internal static class CertificateIdentity
{
    public static string Fingerprint(X509Certificate2 certificate)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(certificate.RawData));
    }

    public static string TryFingerprint(string thumbprint)
    {
        try
        {
            using var certificate = Find(thumbprint);
            return certificate is null ? "noch kein Zertifikat (entsteht beim ersten Start der CTI-Zentrale)" : Fingerprint(certificate);
        }
        catch (Exception ex) { return "nicht lesbar (" + ex.Message + ")"; }
    }

    /// <summary>
    /// Every call returns a new instance, because the hub disposes its certificate when it stops.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(CtiServerSettings settings)
    {
        if (Find(settings.CertificateThumbprint) is { } existing) return existing;
        var created = Create(string.IsNullOrWhiteSpace(settings.ServerName) ? "FL AnrufPilot CTI" : settings.ServerName.Trim());
        settings.CertificateThumbprint = created.Thumbprint;
        return created;
    }

    private static X509Certificate2? Find(string thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint)) return null;
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault(x => x.HasPrivateKey);
    }

    private static X509Certificate2 Create(string serverName)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(new X500DistinguishedName("CN=" + serverName.Replace(",", " ").Replace("=", " ")), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var generated = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var certificate = new X509Certificate2(generated.Export(X509ContentType.Pfx), (string?)null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        return certificate;
    }
}
