namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Platform-level secret storage and management, abstracting the underlying OS credential store.
/// Credentials are stored and retrieved using a <c>target</c> identifier and <c>username</c>.
/// </summary>
public interface ISecretService
{
  /// <summary>
  /// Checks if a credential exists in the store and verifies that it can be loaded.
  /// </summary>
  /// <param name="target">Credential target.</param>
  /// <param name="username">Credential username.</param>
  bool Ensure(string target, string username, out (string Username, string Password) credential);

  /// <summary>
  /// Saves a username/password pair under the specified target identifier.
  /// </summary>
  /// <param name="target">The target identifier (e.g. "GaldetixLightningEyeSecret").</param>
  /// <param name="username">Credential username.</param>
  /// <param name="password">Credential password.</param>
  bool Save(string target, string username, string password);

  /// <summary>
  /// Attempts to load a credential for the specified target.
  /// </summary>
  /// <param name="target">The target identifier to look up.</param>
  /// <param name="cred">The declared username/password result object (empty if not found).</param>
  bool TryLoad(string target, out (string Username, string Password) cred);

  /// <summary>
  /// Deletes the credential for the specified target identifier.
  /// </summary>
  /// <param name="target">The target identifier to delete.</param>
  bool Delete(string target);

  /// <summary>
  /// Verifies that the supplied plaintext password matches the hash that was computed by
  /// <see cref="Save"/> from the original password.
  /// </summary>
  /// <param name="target">The target identifier containing the original password hash.</param>
  /// <param name="username">Credential username.</param>
  /// <param name="password">The plaintext password to verify (before SHA-256 hashing).</param>
  bool Verify(string target, string username, string password);
}
