using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// Configuration for JWT signing certificate.
/// </summary>
public class JwtSigningConfig
{
    /// <summary>
    /// With the defaults, a certificate issued for 2 years becomes due for renewal 60 days before
    /// it expires, which is roughly 22 months after issue.
    /// </summary>
    public int ValidityYears { get; set; } = 2;
    public int RenewBeforeDays { get; set; } = 60;

    // Certificate store configuration
    public StoreLocation StoreLocation { get; set; }

    /// <summary>
    /// Certificate subject.
    /// From: JwtSigning:Subject in appsettings.json
    /// </summary>
    public string? Subject { get; set; }

    /// <summary>
    /// Windows account names to grant read access to the certificate's private key.
    /// From: JwtSigning:GrantReadAccessTo in appsettings.json
    /// </summary>
    public IList<string>? GrantReadAccessTo { get; set; }
}
