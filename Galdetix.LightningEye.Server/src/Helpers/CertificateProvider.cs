/*
 * Loads X.509 certificates from the Windows certificate stores for JWT signing, JWT validation,
 * the server's TLS identity and the CA. Signing, validation and server certificates are looked up
 * once and kept in a thread-safe cache keyed by purpose, so later calls return the same object for
 * the provider's lifetime. The CA certificate is read again from metadata and the store on every
 * call. Lookups that find nothing throw InvalidOperationException.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Galdetix.LightningEye.Server.Models;

namespace Galdetix.LightningEye.Server.Helpers;

public class CertificateProvider(MtlsConfig mtlsConfig, JwtSigningConfig jwtSigningConfig) : ICertificateProvider
{
    /// <summary>
    /// Keys are fixed purpose names. A factory that throws adds nothing, so a failed lookup is
    /// retried on the next call.
    /// </summary>
    private readonly ConcurrentDictionary<string, X509Certificate2> _cache = new();

    public X509Certificate2 GetJwtSigningCertificate()
    {
        return _cache.GetOrAdd("jwt:signing", _ => LoadSigning());
    }

    private X509Certificate2? FindJwtCertificate()
    {
        return CertificateInitializer.FindNewest(
            StoreName.My,
            CertificateInitializer.ResolveStoreLocation(jwtSigningConfig.StoreLocation),
            jwtSigningConfig.Subject,
            c => c.HasPrivateKey);
    }

    private X509Certificate2 LoadSigning()
    {
        var cert = FindJwtCertificate() ?? throw new InvalidOperationException("JWT cert not found");
        if (!cert.HasPrivateKey) throw new InvalidOperationException("JWT cert has no private key");
        return cert;
    }

    public X509Certificate2 GetJwtValidationCertificate()
    {
        return _cache.GetOrAdd("jwt:validation", _ => LoadValidation());
    }

    private X509Certificate2 LoadValidation()
    {
        var cert = FindJwtCertificate() ?? throw new InvalidOperationException("JWT cert not found");
        var exported = cert.Export(X509ContentType.Cert);
        // Round-tripping through a certificate-only export gives validators their own copy,
        // separate from the cached signing certificate.
        return X509CertificateLoader.LoadCertificate(exported); // NO private key
    }

    public X509Certificate2 GetServerCertificate()
    {
        return _cache.GetOrAdd("server", _ => LoadServer());
    }

    public X509Certificate2 GetCaCertificate()
    {
        var metadatasList = CaMetadataHelper.Load();
        if (!metadatasList.Any()) throw new InvalidOperationException("CA metadata not found.");

        // Only the first metadata entry is used. Its ThumbprintSha1 value is searched by
        // thumbprint in the Root store.
        var metadata = metadatasList.First();

        var candidate = Find(StoreName.Root, CertificateInitializer.ResolveStoreLocation(mtlsConfig.StoreLocation), X509FindType.FindByThumbprint, metadata.ThumbprintSha1);
        if (candidate == null) throw new InvalidOperationException($"CA with thumbprint {metadata.ThumbprintSha1} not found in store.");

        return candidate;
    }

    public string ExpectedServerCertificate()
    {
        return GetServerCertificate().GetCertSha256();
    }

    private X509Certificate2 LoadServer()
    {
        // The filter accepts only certificates that have a private key and whose issuer equals the
        // configured CA subject, ignoring case.
        var serverCert = CertificateInitializer.FindNewest(
            StoreName.My, 
            CertificateInitializer.ResolveStoreLocation(mtlsConfig.StoreLocation), 
            mtlsConfig.Server.Subject, 
            c => c.HasPrivateKey 
                 && c.Issuer.Equals(mtlsConfig.CaSubject, StringComparison.OrdinalIgnoreCase));
        
        return EnsureHasPrivateKey(serverCert, "server");
    }

    private static X509Certificate2 EnsureHasPrivateKey(X509Certificate2 cert, string hint)
    {
        if (cert == null) throw new InvalidOperationException($"Cert not found ({hint}).");
        if (!cert.HasPrivateKey) throw new InvalidOperationException($"Cert without private key ({hint}).");
        
        return cert;
    }

    private static X509Certificate2? Find(
        StoreName name,
        StoreLocation loc,
        X509FindType by,
        object query,
        bool validOnly = false)
    {
        using var store = new X509Store(name, loc);
        store.Open(OpenFlags.ReadOnly);
        // validOnly defaults to false, so expired or untrusted certificates still match. The first
        // match in store order is returned.
        var matches = store.Certificates.Find(by, query, validOnly);
        return matches.Count > 0 ? matches[0] : null;
    }
}
