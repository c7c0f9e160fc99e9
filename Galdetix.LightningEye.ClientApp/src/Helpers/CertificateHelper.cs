using System;
using System.Formats.Asn1;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Galdetix.LightningEye.ClientApp.Helpers;

/// <summary>
/// Builds the HTTP handler and the certificate checks for a server whose certificate must come from
/// one named issuer and name one host.
/// </summary>
public class CertificateHelper
{
    /// <summary>
    ///     Returns an HttpClientHandler that enforces the given issuer.
    /// </summary>
    public static HttpMessageHandler CreateIssuerCheckHandler(string expectedIssuer, string baseUrlHost)
    {
        // The handler's accept or reject decision for every server certificate is exactly what
        // CheckCertificate returns.
        return new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (req, cert, chain, errors) =>
            {
                return CheckCertificate(cert, expectedIssuer, baseUrlHost);
            }
        };
    }

    /// <summary>
    ///     Performs the validity, issuer and host-name checks.
    /// </summary>
    public static bool CheckCertificate(
        X509Certificate2 cert,
        string expectedIssuer,
        string baseUrlHost)
    {
        // With no certificate presented, the connection is rejected.
        if (cert == null)
        {
            return false;
        }

        var cert2 = new X509Certificate2(cert);

        // 1) Validity period
        var now = DateTime.UtcNow;
        // NotBefore and NotAfter are local times, so they are converted to UTC before being
        // compared with UtcNow.
        if (now < cert2.NotBefore.ToUniversalTime() || now > cert2.NotAfter.ToUniversalTime())
        {
            return false;
        }

        // 2) Issuer check (string match)
        if (!string.Equals(cert2.Issuer, expectedIssuer, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 3) Host name must appear in the Subject Alternative Name extension
        if (string.IsNullOrEmpty(baseUrlHost) || !SanHasHost(cert2, baseUrlHost))
        {
            return false;
        }

        // Reached only when the certificate is within its validity period, its issuer matches
        // ignoring case, and its SAN names the host.
        return true;
    }

    /// <summary>
    /// A literal IP host matches only iPAddress entries, and any other host matches only dNSName
    /// entries. A certificate listing an IP only as a dNSName string does not match an IP host.
    /// </summary>
    public static bool SanHasHost(X509Certificate2 cert, string host)
    {
        var sanExt = cert.Extensions["2.5.29.17"];
        if (sanExt == null)
        {
            return false; // No SAN extension at all
        }

        var reader = new AsnReader(sanExt.RawData, AsnEncodingRules.DER);
        // The extension value is a single SEQUENCE of GeneralName choices, each carrying an
        // implicit context-specific tag.
        var sequence = reader.ReadSequence();

        while (sequence.HasData)
        {
            // The tag is only peeked, so the branch below can pick the read method that consumes
            // this one entry.
            var tag = sequence.PeekTag();

            // We expect the "context-specific" tags for GeneralName
            // 2 = dNSName, 7 = iPAddress
            if (tag.TagClass == TagClass.ContextSpecific && !tag.IsConstructed)
            {
                // iPAddress holds raw address octets: 4 for IPv4, 16 for IPv6.
                if (IPAddress.TryParse(host, out var ip) && tag.TagValue == 7) // iP
                {
                    // Read the IP bytes
                    var ipBytes = sequence.ReadOctetString(
                        new Asn1Tag(TagClass.ContextSpecific, 7));

                    // Compare to the ephemeral IP
                    var sanIp = new IPAddress(ipBytes);
                    if (sanIp.Equals(ip))
                    {
                        return true;
                    }
                }
                else if (!IPAddress.TryParse(host, out _) && tag.TagValue == 2) // dNSName
                {
                    // dNSName is an IA5String under implicit tag [2], so the context tag must be
                    // passed to the reader.
                    var dns = sequence.ReadCharacterString(
                        UniversalTagNumber.IA5String,
                        new Asn1Tag(TagClass.ContextSpecific, 2));

                    // Compare DNS name
                    if (dns.Equals(host, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else
                {
                    // skip other tags (like email, directory names, etc.)
                    sequence.ReadEncodedValue();
                }
            }
            else
            {
                // Unrecognized tag
                sequence.ReadEncodedValue();
            }
        }

        // Did not find a matching DNS or IP
        return false;
    }
}
