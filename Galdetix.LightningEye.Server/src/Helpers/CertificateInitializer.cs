/*
 * Creates at startup, and renews when needed, a self-signed JWT signing certificate, an internal
 * root CA and a server TLS certificate issued by that CA, all kept in the Windows certificate
 * stores. The two public entry points, EnsureJwtSigningCertificate and EnsureAllCertificates,
 * first resolve the store location and look for a usable existing certificate. They generate a new
 * one when none is found or the existing one is close to expiry. For mTLS, the CA is settled
 * first, preferring the thumbprint recorded through CaMetadataHelper, and the server certificate
 * is then checked against that CA, its expiry and its subject alternative names. New certificates
 * are persisted through InstallToStore and read back from the store, and private-key read access
 * is granted to the configured accounts only for LocalMachine stores.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.Server.Models;

namespace Galdetix.LightningEye.Server.Helpers;

/// <summary>
///     Initializes the certificates, if they don't exist or need a renewal,
///     this will get automatically done on server start-up
/// </summary>
public static class CertificateInitializer
{
    /// <summary>
    /// A CA counts as unusable once it is within 365 days of NotAfter; for example, a CA with 200
    /// days left is skipped by FindUsableCa, so a new one is created.
    /// </summary>
    private const Int32 CaRenewBeforeDays = 365;
    /// <summary>
    /// A server certificate with fewer than 30 days left is reported as "expiring" and reissued.
    /// </summary>
    private const Int32 ServerRenewBeforeDays = 30;

    public static StoreLocation ResolveStoreLocation(StoreLocation configured)
    {
        // Running as a Windows service forces LocalMachine whatever is configured; otherwise a
        // configured LocalMachine is kept and any other value becomes CurrentUser.
        return WindowsServiceHelpers.IsWindowsService() || configured == StoreLocation.LocalMachine
            ? StoreLocation.LocalMachine
            : StoreLocation.CurrentUser;
    }

    public static IEnumerable<IPAddress> GetPrivateIpv4Addresses()
    {
        // The iterator runs lazily, so each enumeration queries the interfaces again and sees the
        // addresses current at that moment.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            foreach (var ua in nic.GetIPProperties().UnicastAddresses)
            {
                // Only IPv6 and loopback addresses are excluded; any other IPv4 address on an Up
                // interface is yielded, whatever its range.
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ua.Address))
                {
                    continue;
                }

                yield return ua.Address;
            }
        }
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
    public static X509Certificate2 EnsureJwtSigningCertificate(JwtSigningConfig cfg, ILogger? logger = null)
    {
        var loc = ResolveStoreLocation(cfg.StoreLocation);

        // The match requires a private key, and expired certificates are still found, so near or
        // past expiry is decided by IsExpiringSoon rather than by the store search.
        var existing =
            FindNewest(StoreName.My, loc, cfg.Subject, c => c.HasPrivateKey);

        // Do it if:
        //  1) it doesn't exist
        //  2) it exists but it needs a renewal
        if (existing == null || IsExpiringSoon(existing, cfg.RenewBeforeDays))
        {
            logger?.LogInformation("JWT certificate doesn't exist or it's expiring soon.");
            var cert = IssueAndInstallJwtSigningCertificate(cfg.Subject, cfg.ValidityYears, loc);
            // Access is granted on the new certificate because its key file is new and carries no
            // earlier grants.
            GrantReadList(cert, loc, cfg.GrantReadAccessTo, logger);

            return cert;
        }

        // Grants run on every start even when the certificate is reused, so accounts added to the
        // configuration later still get access.
        GrantReadList(existing, loc, cfg.GrantReadAccessTo, logger);

        return existing;
    }

    private static Boolean IsExpiringSoon(X509Certificate2 cert, Int32 days)
    {
        // Both sides are compared in UTC. For example, with days = 30 and NotAfter 20 days away,
        // now + 30 days is past NotAfter, so the result is true.
        return DateTime.UtcNow.AddDays(days) >= cert.NotAfter.ToUniversalTime();
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
    private static X509Certificate2 IssueAndInstallJwtSigningCertificate(string subjectDn, Int32 years,
        StoreLocation loc, ILogger? logger = null)
    {
        // The key lives only as long as this method; InstallToStore exports it to PFX before
        // disposal, and the store copy holds the persisted key.
        using var rsa = RSA.Create(3072);

        var req = new CertificateRequest(
            new X500DistinguishedName(subjectDn),
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // The key usage is critical and limited to digital signature, which is all that JWT
        // signing needs.
        req.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        // NotBefore is set five minutes in the past so the certificate is already valid on a clock
        // slightly behind. With years = 2, notAfter is two years after that backdated time.
        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        var notAfter = notBefore.AddYears(years);
        var cert = req.CreateSelfSigned(notBefore, notAfter);

        InstallToStore(cert, StoreName.My, loc);
        logger?.LogInformation("JWT Signing certificate has been created");

        // The instance read back from the store is returned instead of the in-memory one, because
        // the store copy is the one bound to the persisted key. Ordering by NotAfter selects the
        // certificate just installed.
        return FindNewest(StoreName.My, loc, subjectDn, c => c.HasPrivateKey)!;
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
    private static void GrantReadList(X509Certificate2 cert, StoreLocation storeLocation, IList<string> accounts,
        ILogger? logger)
    {
        // Key file ACLs are applied only to machine stores; user-store keys are left untouched.
        if (storeLocation != StoreLocation.LocalMachine)
        {
            return;
        }

        if (accounts == null || accounts.Count == 0)
        {
            return;
        }

        // Blank names are skipped. A failure for one account is logged, and the loop carries on
        // with the rest.
        foreach (var account in accounts.Where(a => !string.IsNullOrWhiteSpace(a)))
        {
            try
            {
                GrantPrivateKeyRead(cert, account);
            }
            catch (Exception ex)
            {
                logger?.LogError("Error granting read permission for the certificate to {Account}: {Exception}",
                    account, ex.Message);
            }
        }
    }

    public static void EnsureAllCertificates(MtlsConfig mtlsConfig, ILogger? logger = null)
    {
        var loc = ResolveStoreLocation(mtlsConfig.StoreLocation);

        try
        {
            // Null means there is no self-issued CA with a private key and more than 365 days
            // left.
            var existingCa = FindUsableCa(mtlsConfig.CaSubject, loc);
            var caCreated = false;

            if (existingCa == null)
            {
                logger?.LogInformation("Creating internal CA: {Subject}", mtlsConfig.CaSubject);
                // Every CA that passes IsOurCa is deleted before a new one is created, including
                // ones without a key or near expiry, so Root keeps only the new CA under this
                // subject.
                RemoveOurCas(mtlsConfig.CaSubject, loc);
                existingCa = CreateAndInstallCa(mtlsConfig.CaSubject, mtlsConfig.CaValidityYears, loc);
                caCreated = true;
            }
            else
            {
                logger?.LogInformation("Reusing internal CA {Thumbprint}, valid until {NotAfter:u}",
                    existingCa.Thumbprint, existingCa.NotAfter.ToUniversalTime());
                EnsureCaMetadata(existingCa);
            }

            var subject = mtlsConfig.Server.Subject;
            // A brand-new CA cannot have issued any existing certificate, so the lookup is skipped
            // and a server certificate is always issued.
            var existing = caCreated ? null : FindServerCertificate(subject, existingCa, loc);
            // A null problem means the existing certificate is reused; any string gives the reason
            // it is replaced and is logged.
            var problem = existing == null
                ? "missing or not issued by the current CA"
                : ServerCertificateProblem(existing, mtlsConfig.Server);

            if (problem != null)
            {
                logger?.LogInformation(
                    "Generating Server certificate {Subject}: existing one is {Reason}", subject, problem);
                // Old server certificates are deleted by subject and issuer name, which also
                // removes ones signed by an earlier CA of the same name.
                RemoveServerCertificatesIssuedBy(subject, mtlsConfig.CaSubject, loc);
                existing = IssueAndInstallServer(existingCa, mtlsConfig.Server, loc);
            }
            else
            {
                logger?.LogInformation("Reusing Server certificate {Thumbprint}, valid until {NotAfter:u}",
                    existing!.Thumbprint, existing.NotAfter.ToUniversalTime());
            }

            // Both branches leave existing non-null: either the certificate that was found or the
            // one just issued.
            GrantReadIfConfigured(existing!, mtlsConfig, logger);

            logger?.LogInformation("TLS certificates ready in {Store}", loc);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "TLS bootstrap failed.");

            // After the failure is logged, the exception is rethrown so startup does not continue
            // without TLS certificates.
            throw;
        }
    }

    /// <summary>
    ///     The usable CA that isn't expiring soon, preferring the recorded one and then the newest,
    ///     or <c>null</c>.
    /// </summary>
    private static X509Certificate2? FindUsableCa(string caSubject, StoreLocation loc)
    {
        // Only the first metadata entry is used. If there is none, recorded is null, no candidate
        // matches, and ordering falls back to NotAfter.
        var recorded = CaMetadataHelper.Load().FirstOrDefault()?.ThumbprintSha1;

        using var root = new X509Store(StoreName.Root, loc);
        root.Open(OpenFlags.ReadOnly);

        // Descending order on a boolean puts true first, so the recorded thumbprint wins; among
        // the rest, the latest NotAfter wins.
        return root.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, caSubject, false)
            .Where(c => IsOurCa(c, caSubject) && c.HasPrivateKey && !IsExpiringSoon(c, CaRenewBeforeDays))
            .OrderByDescending(c => string.Equals(c.Thumbprint, recorded, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(c => c.NotAfter)
            .FirstOrDefault();
    }

    private static Boolean IsOurCa(X509Certificate2 cert, string caSubject)
    {
        // Subject must equal issuer (self-issued), and a basic constraints extension must mark the
        // certificate as a CA.
        return cert.Subject.Equals(caSubject, StringComparison.OrdinalIgnoreCase)
               && cert.Issuer.Equals(caSubject, StringComparison.OrdinalIgnoreCase)
               && cert.Extensions.OfType<X509BasicConstraintsExtension>().Any(bc => bc.CertificateAuthority);
    }

    /// <summary>Records the CA in the metadata file if it isn't the recorded one.</summary>
    private static void EnsureCaMetadata(X509Certificate2 ca)
    {
        var recorded = CaMetadataHelper.Load().FirstOrDefault()?.ThumbprintSha1;
        // The metadata file is written only when the thumbprint differs, so a steady state causes
        // no write on each start.
        if (!string.Equals(recorded, ca.Thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            CaMetadataHelper.Save(ca);
        }
    }

    private static X509Certificate2? FindServerCertificate(string subject, X509Certificate2 ca, StoreLocation loc)
    {
        using var my = new X509Store(StoreName.My, loc);
        my.Open(OpenFlags.ReadOnly);

        // Candidates must have a private key and must chain to the current CA; the latest NotAfter
        // is chosen.
        return my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false)
            .Where(c => c.HasPrivateKey && IsIssuedBy(c, ca))
            .OrderByDescending(c => c.NotAfter)
            .FirstOrDefault();
    }

    private static Boolean IsIssuedBy(X509Certificate2 cert, X509Certificate2 ca)
    {
        // A name check runs first as a cheap reject before the chain is built.
        if (!cert.Issuer.Equals(ca.Subject, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        using var chain = new X509Chain();
        // Only the given CA is trusted. Revocation is not checked, and validity periods are
        // ignored because expiry is handled separately by IsExpiringSoon.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;

        // Count > 1 rejects a chain made of the certificate alone, and the root must be exactly
        // this CA by thumbprint.
        return chain.Build(cert)
               && chain.ChainElements.Count > 1
               && chain.ChainElements[^1].Certificate.Thumbprint == ca.Thumbprint;
    }

    private static string? ServerCertificateProblem(X509Certificate2 server, MtlsServerConfig cfg)
    {
        if (IsExpiringSoon(server, ServerRenewBeforeDays))
        {
            return "expiring";
        }

        // The value is the OID of the subject alternative name extension; without the extension,
        // no names can be checked.
        var sanExt = server.Extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid?.Value == "2.5.29.17");
        if (sanExt == null)
        {
            return "missing its subject alternative names";
        }

        // The raw bytes are re-read as a typed extension so that IP addresses and DNS names can be
        // enumerated.
        var san = new X509SubjectAlternativeNameExtension(sanExt.RawData, false);
        var certIps = san.EnumerateIPAddresses().ToHashSet();
        var certDns = san.EnumerateDnsNames().ToHashSet(StringComparer.OrdinalIgnoreCase);

        var wantedIps = cfg.IpAddresses
            .Select(s => IPAddress.TryParse(s, out var ip) ? ip : null)
            .Where(ip => ip != null)
            .Cast<IPAddress>()
            .Concat(GetPrivateIpv4Addresses());

        // Only missing names trigger a reissue; extra names in the certificate are tolerated.
        if (wantedIps.Any(ip => !certIps.Contains(ip)))
        {
            return "missing a current IP address";
        }

        // DNS names are compared case-insensitively through certDns's comparer.
        return cfg.DnsNames.Any(d => !certDns.Contains(d)) ? "missing a configured DNS name" : null;
    }

    private static void RemoveOurCas(string caSubject, StoreLocation loc)
    {
        using var root = new X509Store(StoreName.Root, loc);
        root.Open(OpenFlags.ReadWrite);

        foreach (var c in root.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, caSubject, false))
        {
            if (IsOurCa(c, caSubject))
            {
                root.Remove(c);
            }
        }
    }

    private static void RemoveServerCertificatesIssuedBy(string subject, string caSubject, StoreLocation loc)
    {
        using var my = new X509Store(StoreName.My, loc);
        my.Open(OpenFlags.ReadWrite);

        foreach (var c in my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false))
        {
            // Matching is by issuer name only, with no chain check, so certificates from any CA
            // with this subject are removed.
            if (c.Issuer.Equals(caSubject, StringComparison.OrdinalIgnoreCase))
            {
                my.Remove(c);
            }
        }
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
    private static X509Certificate2 CreateAndInstallCa(string subjectDn, Int32 years, StoreLocation loc)
    {
        using var rsa = RSA.Create(3072);

        var req = new CertificateRequest(
            new X500DistinguishedName(subjectDn),
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // The basic constraints extension is critical, marks a CA, and sets no path length limit.
        req.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign,
                true));
        req.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        var notAfter = notBefore.AddYears(years);
        var cert = req.CreateSelfSigned(notBefore, notAfter);

        // Placing the CA in Root makes it trusted in this scope, and its thumbprint is recorded so
        // FindUsableCa prefers it next time.
        InstallToStore(cert, StoreName.Root, loc);
        CaMetadataHelper.Save(cert);

        // The first certificate with this subject is returned, with expired ones included in the
        // search.
        return Find(StoreName.Root, loc, X509FindType.FindBySubjectDistinguishedName, subjectDn,
            validOnly: false)!;
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
    private static X509Certificate2 IssueAndInstallServer(X509Certificate2 ca, MtlsServerConfig cfg, StoreLocation loc)
    {
        using var rsaServer = RSA.Create(3072);

        var req = new CertificateRequest(
            new X500DistinguishedName(cfg.Subject),
            rsaServer,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // This OID is the TLS server authentication extended key usage.
        var eku = new OidCollection { new("1.3.6.1.5.5.7.3.1") };
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(eku, false));
        req.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));

        // The SAN holds the configured DNS names, the configured IPs that parse, and the IPv4
        // addresses current at issue time, which are the same sets ServerCertificateProblem checks
        // later.
        var san = new SubjectAlternativeNameBuilder();
        foreach (var dns in cfg.DnsNames)
        {
            san.AddDnsName(dns);
        }

        foreach (var ipStr in cfg.IpAddresses)
        {
            if (IPAddress.TryParse(ipStr, out var ip))
            {
                san.AddIpAddress(ip);
            }
        }

        foreach (var ip in GetPrivateIpv4Addresses())
        {
            san.AddIpAddress(ip);
        }

        req.CertificateExtensions.Add(san.Build(false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        // ValidityYears must be set; .Value throws when it is null.
        var notAfter = notBefore.AddYears(cfg.ValidityYears!.Value);

        // The CA's private key, read from the store certificate, signs the server certificate, and
        // it is disposed after signing.
        using var caKey = ca.GetRSAPrivateKey()!;
        // A random 16-byte serial number.
        var serial = RandomNumberGenerator.GetBytes(16);
        var signed = req.Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(caKey,
            RSASignaturePadding.Pkcs1), notBefore, notAfter, serial);

        // The signed certificate carries no key until it is paired with the server key, and
        // InstallToStore needs that key to export it.
        var serverCert = signed.CopyWithPrivateKey(rsaServer);

        InstallToStore(serverCert, StoreName.My, loc);

        // The certificate is re-read from the store so the caller gets the persisted copy; the
        // lookup also confirms it chains to the CA.
        return FindServerCertificate(cfg.Subject, ca, loc)!;
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
    private static void InstallToStore(X509Certificate2 cert, StoreName name, StoreLocation loc)
    {
        // The round trip through PFX with a fixed password re-imports the key with PersistKeySet,
        // so it is kept in the machine or user key store that matches loc.
        var pfx = cert.Export(X509ContentType.Pfx, "tmp");

        var keyFlags = (loc == StoreLocation.LocalMachine ? X509KeyStorageFlags.MachineKeySet
            : X509KeyStorageFlags.UserKeySet)
         | X509KeyStorageFlags.PersistKeySet;
        var loaded =
            X509CertificateLoader.LoadPkcs12(pfx, "tmp", keyFlags);

        using var store = new X509Store(name, loc);
        store.Open(OpenFlags.ReadWrite);
        store.Add(loaded);
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
    private static X509Certificate2? Find(StoreName name, StoreLocation loc, X509FindType by, object query,
        bool validOnly)
    {
        using var store = new X509Store(name, loc);
        store.Open(OpenFlags.ReadOnly);
        var found = store.Certificates.Find(by, query, validOnly);

        // The first match is returned, and the store defines its order.
        return found.Count > 0 ? found[0] : null;
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
    public static X509Certificate2? FindNewest(StoreName name, StoreLocation loc, string subjectDn,
        Func<X509Certificate2, bool> predicate)
    {
        using var store = new X509Store(name, loc);
        store.Open(OpenFlags.ReadOnly);

        // Expired certificates are included; the predicate and the caller decide whether a
        // certificate is usable.
        return store.Certificates
            .Find(X509FindType.FindBySubjectDistinguishedName, subjectDn, validOnly: false)
            .Where(predicate)
            .OrderByDescending(c => c.NotAfter)
            .FirstOrDefault();
    }

    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility")]
    private static void GrantReadIfConfigured(X509Certificate2 cert, MtlsConfig mtlsConfig, ILogger? logger)
    {
        // The location is resolved again here, the same way EnsureAllCertificates resolves it, so
        // a forced LocalMachine also applies to ACLs.
        if (ResolveStoreLocation(mtlsConfig.StoreLocation) != StoreLocation.LocalMachine)
        {
            return;
        }

        if (mtlsConfig.GrantReadAccessTo.Count == 0)
        {
            return;
        }

        foreach (var account in mtlsConfig.GrantReadAccessTo
                                          .Where(a => !string.IsNullOrWhiteSpace(a)))
        {
            try
            {
                // An account name that cannot be resolved, or a missing key file, lands in the
                // catch block and is logged as a warning.
                GrantPrivateKeyRead(cert, account);
                logger?.LogInformation("Granted private key Read to {Account} for {Subject}", account,
                    cert.Subject);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "It wasn't possible to apply ACL to {Subject} for {Account}",
                    cert.Subject,
                    account);
            }
        }
    }

    /// <summary>
    ///     For both RSA/ECDSA CNG keys, calc the ACL file path and grant READ
    ///     for the given account
    /// </summary>
    [SupportedOSPlatform("Windows")]
    private static void GrantPrivateKeyRead(X509Certificate2 cert, string account)
    {
        // CNG keys are stored as files under CommonApplicationData\Microsoft\Crypto\Keys, named by
        // the key's unique name. Keys that are neither RSA CNG nor ECDsa CNG receive no grant.
        if (cert.GetRSAPrivateKey() is RSACng rsaCng)
        {
            var machineKeysFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var fullPath =
                Path.Combine(machineKeysFolder, @"Microsoft\Crypto\Keys", rsaCng.Key.UniqueName);

            GrantFileRead(fullPath, account);
        }
        else if (cert.GetECDsaPrivateKey() is ECDsaCng ecCng)
        {
            var machineKeysFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var fullPath =
                Path.Combine(machineKeysFolder, @"Microsoft\Crypto\Keys", ecCng.Key.UniqueName);

            GrantFileRead(fullPath, account);
        }
    }

    /// <summary>
    ///     Grants read access on the key file to the account in <paramref name="account" />
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void GrantFileRead(string path, string account)
    {
        if (OperatingSystem.IsWindows())
        {
            var fileInfo = new FileInfo(path);

            // The existing ACL is read and extended rather than replaced, so current rules stay in
            // place.
            var fileSecurity = fileInfo.GetAccessControl();

            var ntAccount = new System.Security.Principal.NTAccount(account);

            // A plain Read allow rule is added with no inheritance, because the target is a single
            // file.
            fileSecurity.AddAccessRule(
                new FileSystemAccessRule(
                    ntAccount,
                    FileSystemRights.Read,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow));

            fileInfo.SetAccessControl(fileSecurity);
        }
    }
}
