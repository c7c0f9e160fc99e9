using System.Security.Cryptography.X509Certificates;

namespace Galdetix.LightningEye.Server.Helpers;

/// <summary>
/// Interface for providing certificates from the file system.
/// </summary>
public interface ICertificateProvider
{
  /// <summary>
  /// Provide the JWT signing certificate.
  /// </summary>
  /// <returns>The JWT signing certificate.</returns>
  X509Certificate2 GetJwtSigningCertificate();

  /// <summary>
  /// Provide the JWT validation certificate.
  /// </summary>
  /// <returns>The JWT validation certificate.</returns>
  X509Certificate2 GetJwtValidationCertificate();
    
  /// <summary>
  /// Provide the server certificate.
  /// </summary>
  /// <returns>The server certificate.</returns>
  X509Certificate2 GetServerCertificate();
    
  /// <summary>
  /// Provide the CA certificate.
  /// </summary>
  /// <returns>The CA certificate.</returns>
  X509Certificate2 GetCaCertificate();

  /// <summary>
  /// Returns what the <c>thumbprint</c> field inside the server certificate PFX should contain.
  /// Derived from the PFX filename — never read from the file contents.
  /// </summary>
  /// <returns>SHA-256 fingerprint string, or an empty string if the filename does not match the required pattern.</returns>
  string ExpectedServerCertificate();
}
