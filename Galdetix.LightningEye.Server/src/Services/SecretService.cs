using Galdetix.LightningEye.Server.Helpers;
using System.IO;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Central service for managing secrets and certificates stored in Windows Credential Manager.
/// Provides Ensure, Save, Load, Verify and Delete operations.
/// All secrets are stored as generic credentials with length > 0.
/// </summary>
public class SecretService : ISecretService {
	public SecretService(ILogger<SecretService> logger) {
		_logger = logger;
	}

	/// <summary>
	/// Ensures a secret exists for the given target. Loads if present, generates if not.
	/// </summary>
	public bool Ensure(string target, string username, out (string Username, string Password) credential) {
		// Only an empty password with Found, or NotFound, reach generation; Error returns false so
		// a secret that may exist is not overwritten.
		var result = SecretHelper.LoadSecret(target, _logger, out credential);

		if (result == SecretLoadResult.Found && !string.IsNullOrEmpty(credential.Password)) {
			return true;
		}

		if (result == SecretLoadResult.Error) {
			credential = (string.Empty, string.Empty);
			return false;
		}

		// Not found: generate a new secret and persist it.
		var password = SecretHelper.GenerateSecret();
		// The username passed in is what is saved.
		if (Save(target, username, password)) {
			credential = (username, password);
			return true;
		}

		// Saving failed: check whether it exists under a different username.
		if (TryLoad(target, out credential) && !string.IsNullOrEmpty(credential.Password)) {
			return true;
		}

		credential = (string.Empty, string.Empty);
		return false;
	}

	/// <summary>
	/// Returns the key for the given host database, guarding its
	/// lifecycle so it can never be regenerated against an existing database (which would
	/// silently and permanently destroy all of its data).
	/// <para>
	/// Rules:
	/// <list type="bullet">
	///   <item>Key exists → reuse it (no DB touched, safe to start).</item>
	///   <item>Key read error → throw; never assume "none" and never create a key.</item>
	///   <item>No key in vault but database file exists → throw. This is the migration
	///   guard: without it a leftover database from a previous key generation would be
	///   rekeyed with the wrong key and wiped.</item>
	///   <item>No key and no database file → genuine first run, generate and persist.</item>
	///   <item>Persisting a newly generated key fails → throw.</item>
	/// </list>
	/// </para>
	/// </summary>
	public string LoadOrCreateDatabaseKey(string target, string username, string dbFilePath) {
		var result = SecretHelper.LoadSecret(target, _logger, out var credential);

		switch (result) {
			// A Found entry with an empty password is handled as missing and falls through to the
			// file check.
			case SecretLoadResult.Found when !string.IsNullOrEmpty(credential.Password):
				return credential.Password;

			case SecretLoadResult.Error:
				throw new InvalidOperationException(
					$"Could not read the key for database '{dbFilePath}' from Credential Manager ({target}). " +
					"The existing key has been left untouched.");
		}

		// Runs only when no usable key was loaded, so an existing database is never given a
		// freshly generated key.
		if (File.Exists(dbFilePath)) {
			throw new InvalidOperationException(
				$"Database '{dbFilePath}' exists but its key is missing from Credential Manager ({target}). " +
				"Restore the credential, or move the database aside to start with a new one.");
		}

		var password = SecretHelper.GenerateSecret();
		// Failing to save throws rather than returning the key, since a database created with an
		// unsaved key could not be reopened.
		if (!Save(target, username, password)) {
			throw new InvalidOperationException(
				$"Could not save a new key for database '{dbFilePath}' to Credential Manager ({target}).");
		}

		return password;
	}

	public bool Save(string target, string username, string password) {
		return SecretHelper.SaveSecret(target, username, password, _logger);
	}

	public bool TryLoad(string target, out (string Username, string Password) credential) {
		return SecretHelper.TryLoadSecret(target, _logger, out credential);
	}

	public bool Verify(string target, string username, string password) {
		return SecretHelper.VerifySecret(target, username, password, _logger);
	}

	public bool Delete(string target) {
		return SecretHelper.DeleteSecret(target, _logger);
	}

	private readonly ILogger<SecretService> _logger;
}
