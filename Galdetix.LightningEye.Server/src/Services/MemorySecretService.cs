/*
 * Keeps one credential per target in a process-local dictionary, so every entry is lost when the
 * process ends. Entries are add-only: Save never overwrites, and Delete must run first to replace
 * one.
 */
using Galdetix.LightningEye.Server.Helpers;

namespace Galdetix.LightningEye.Server.Services;

public class MemorySecretService : ISecretService
{
	private readonly ILogger<MemorySecretService> _logger;

	private Dictionary<string, (string, string)> _credentials = new();

	public MemorySecretService ( ILogger<MemorySecretService> logger )
	{
		_logger = logger;
	}

	/// <summary>
	/// Returns a stored credential with a non-empty password, or else generates one and stores it.
	/// If a target already holds an empty password, Save fails, the second load fails its check
	/// too, and the result is false with empty strings.
	/// </summary>
	public bool Ensure ( string target, string username, out (string Username, string Password) credential )
	{
		if (TryLoad(target, out credential) && !string.IsNullOrEmpty(credential.Password))
			return true;

		var password = SecretHelper.GenerateSecret();
		var settingsUsername = username;

		if (Save(target, settingsUsername, password))
		{
			credential = (settingsUsername, password);
			return true;
		}

		if (TryLoad(target, out credential) && !string.IsNullOrEmpty(credential.Password))
			return true;

		credential = (string.Empty, string.Empty);

		return false;
	}

	public bool Delete ( string target )
	{
		return _credentials.Remove(target);
	}

	public bool Save ( string target, string username, string password )
	{
		return _credentials.TryAdd(target, (username, password));
	}

	public bool TryLoad ( string target, out (string Username, string Password) cred )
	{
		return _credentials.TryGetValue(target, out cred);
	}

	public bool Verify ( string target, string username, string password )
	{
		if (!_credentials.TryGetValue(target, out var credential))
		{
			_logger.LogInformation("It was not possible to load secret for target: {Target}, and user: {Username}", target, username);

			return false;
		}

		// Both the username and the password are compared ordinally and case-sensitively.
		return username == credential.Item1 && password == credential.Item2;
	}
}
