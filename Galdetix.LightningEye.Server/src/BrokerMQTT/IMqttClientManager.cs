namespace Galdetix.LightningEye.Server.BrokerMQTT;

/// <summary>
/// Interface for managing MQTT client connections and disconnections.
/// Provides methods to disconnect clients based on user ID or refresh token ID.
/// </summary>
public interface IMqttClientManager
{
  /// <summary>
  /// Unsubscribes and disconnects all MQTT clients associated with a specific refresh token ID.
  /// Used when logging out from a specific session.
  /// </summary>
  /// <param name="refreshTokenId">The refresh token ID whose associated MQTT clients should be disconnected.</param>
  Task DisconnectByRefreshTokenIdAsync(string refreshTokenId);

  /// <summary>
  /// Unsubscribes and disconnects all MQTT clients associated with a specific user account.
  /// If <paramref name="exceptRefreshTokenId"/> is provided, the connection matching that token ID will be preserved.
  /// </summary>
  /// <param name="userId">The user ID whose MQTT clients should be disconnected.</param>
  /// <param name="exceptRefreshTokenId">
  /// Optional refresh token ID. When provided, MQTT clients associated with this token are <b>not</b> disconnected.
  /// Typically the current session's token ID, so the user stays connected after a password change.
  /// </param>
  Task DisconnectByUserIdAsync(string userId, string exceptRefreshTokenId = null);
}
