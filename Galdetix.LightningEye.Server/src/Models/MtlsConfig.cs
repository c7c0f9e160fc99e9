using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Galdetix.LightningEye.Server.Models;

/// <summary>
/// CaValidityYears defaults to 0 when it is not set, so the configuration is expected to supply it.
/// </summary>
public class MtlsConfig
{
    // CA configuration
    public string? CaSubject { get; set; }
    public int CaValidityYears { get; set; }

    // Certificate store configuration
    public StoreLocation StoreLocation { get; set; }

    // Server certificate configuration
    public MtlsServerConfig? Server { get; set; }

    // Client certificates configuration
    public List<MtlsClientConfig>? Clients { get; set; }

    // Optional: account names to grant read access for server cert private key
    public List<string>? GrantReadAccessTo { get; set; }
}

/// <summary>
/// A null ValidityYears on the server entry leaves the choice of validity period to the code that
/// reads this setting.
/// </summary>
public sealed class MtlsServerConfig
{
    public string? Subject { get; set; }
    public int? ValidityYears { get; set; }
    public List<string>? DnsNames { get; set; }
    public List<string>? IpAddresses { get; set; }
}

/// <summary>
/// SubjectOverride is optional, and ClientId identifies the client. ValidityYears defaults to 0
/// when it is not set.
/// </summary>
public sealed class MtlsClientConfig
{
    public string? ClientId { get; set; }
    public string? SubjectOverride { get; set; }
    public int ValidityYears { get; set; }
}
