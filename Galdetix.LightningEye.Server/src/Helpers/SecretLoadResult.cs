namespace Galdetix.LightningEye.Server.Helpers;

/// <summary>
/// Indicates the outcome of attempting to load a system secret from immutable storage.
/// </summary>
public enum SecretLoadResult
{
  /// <summary>
  /// The secret was found and successfully decrypted. The embedded thumbprint and all credential pairs are valid.
  /// </summary>
  Found,

  /// <summary>
  /// No system secret file exists on the filesystem. A fresh predefined credential must be written.
  /// </summary>
  NotFound,

  /// <summary>
  /// A system secret file was present but could not be trusted. Possible causes:
  /// <list type="bullet">
  ///   <item>The file is corrupt or has been tampered with in a way that broke parsing.</item>
  ///   <item>The AES-256-GCM authentication tag did not match, indicating the ciphertext or AAD was altered without re-encryption.</item>
  ///   <item>The plaintext thumbprint inside the file does not match the server certificate in the filesystem, indicating a potential MITM / certificate replacement attack.</item>
  /// </list>
  /// </summary>
  Error
}
