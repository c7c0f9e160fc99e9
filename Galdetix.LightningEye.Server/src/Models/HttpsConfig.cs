/*
 * Plain settings holder: unset strings stay null, Staging stays false, and StoreLocation keeps the
 * enum's zero value unless assigned.
 */
using System.Security.Cryptography.X509Certificates;

namespace Galdetix.LightningEye.Server.Models;

public class HttpsConfig
{
    public string? ContactEmail { get; set; }
    public bool Staging { get; set; }
    public string? DdnsSubdomain { get; set; }
    public string? DdnsUrl { get; set; }
    public string? DdnsToken { get; set; }
    public string? PfxPassword { get; set; }

    // Certificate store configuration
    public StoreLocation StoreLocation { get; set; }
}
