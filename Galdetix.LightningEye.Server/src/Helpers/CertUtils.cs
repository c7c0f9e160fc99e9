/*
 * Adds an extension that gives a certificate's SHA-256 hash as an uppercase hex string for
 * case-sensitive comparison.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Galdetix.LightningEye.Server.Helpers;

public static class CertUtils
{
    public static string GetCertSha256(this X509Certificate2 cert) => cert.GetCertHashString(HashAlgorithmName.SHA256).ToUpperInvariant();
}
