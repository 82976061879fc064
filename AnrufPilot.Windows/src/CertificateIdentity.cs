using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AnrufPilot.Core;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace AnrufPilot.Windows;

/// <summary>
/// The CTI hub's TLS identity: a self-signed certificate found by the thumbprint kept in CtiServerSettings.
/// Workstations pin its fingerprint, the uppercase hex SHA-256 of the raw certificate, exactly as the CTI client
/// computes it. It is made with BouncyCastle (Mono has no CertificateRequest) and kept as a DPAPI-protected PFX
/// (3DES, which Mono imports) in the data folder, because Mono's certificate store keeps no private key.
/// </summary>
internal static class CertificateIdentity
{
    private const string PfxPassword = "FL AnrufPilot CTI";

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

    private static string PfxPath(string thumbprint) => Path.Combine(Program.DataDirectory, "cti-" + thumbprint.Trim().ToUpperInvariant() + ".pfx");

    private static X509Certificate2? Find(string thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint) || !File.Exists(PfxPath(thumbprint))) return null;
        return new X509Certificate2(ProtectedData.Unprotect(File.ReadAllBytes(PfxPath(thumbprint)), null, DataProtectionScope.CurrentUser), PfxPassword, X509KeyStorageFlags.UserKeySet);
    }

    private static X509Certificate2 Create(string serverName)
    {
        var random = new SecureRandom();
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(random, 2048));
        var keys = generator.GenerateKeyPair();
        var name = new X509Name("CN=" + serverName.Replace(",", " ").Replace("=", " "));
        var builder = new X509V3CertificateGenerator();
        builder.SetSerialNumber(BigIntegers.CreateRandomInRange(Org.BouncyCastle.Math.BigInteger.One, Org.BouncyCastle.Math.BigInteger.ValueOf(long.MaxValue), random));
        builder.SetIssuerDN(name); builder.SetSubjectDN(name);
        builder.SetNotBefore(DateTime.UtcNow.AddDays(-1)); builder.SetNotAfter(DateTime.UtcNow.AddYears(10));
        builder.SetPublicKey(keys.Public);
        var generated = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));
        var pkcs12 = new Pkcs12StoreBuilder().SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
        pkcs12.SetKeyEntry("cti", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(generated) });
        using var pfx = new MemoryStream();
        pkcs12.Save(pfx, PfxPassword.ToCharArray(), random);
        var certificate = new X509Certificate2(pfx.ToArray(), PfxPassword, X509KeyStorageFlags.UserKeySet);
        Directory.CreateDirectory(Program.DataDirectory);
        File.WriteAllBytes(PfxPath(certificate.Thumbprint), ProtectedData.Protect(pfx.ToArray(), null, DataProtectionScope.CurrentUser));
        return certificate;
    }
}
