using MQTTnet;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Service for managing MQTT client connections and communications with the MQTT broker.
/// </summary>
public interface IMqttClientService
{
  /// <summary>
  /// Event raised when the client connects to the broker.
  /// </summary>
  /// <remarks>
  /// This event is raised only for system-initiated connections (with <see cref="ConnectAsync"/>).
  /// Per-client connections to the broker should be handled by the <see cref="MqttServerService"/>.
  /// </remarks>
  event Func<Task> ClientConnected;

  /// <summary>
  /// Event raised when the client disconnects from the broker.
  /// </summary>
  /// <remarks>
  /// This event is raised only for system-initiated disconnections (with <see cref="ConnectAsync"/>)
  /// beacuse broker does not cause disconnection. Per-client disconnections are implicitly handled by the <see cref="MqttServerService"/>.
  /// </remarks>
  event Action ClientDisconnected;

  #region Methods

  /// <summary>
  /// Gets a value indicating whether the client is connected to the broker.
  /// </summary>
  bool IsConnected { get; }

  /// <summary>
  /// Connects to the MQTT broker using credentials from environment variables and establishes a subscription to the command topic.
  /// </summary>
  /// <exception cref="InvalidOperationException">Thrown when the server port is null, or the MQTT credentials have not been initialised.</exception>
  Task ConnectAsync(string clientId = "", CancellationToken cancellationToken = default);

  /// <summary>
  /// Publishes a message to the specified MQTT topic.
  /// </summary>
  /// <param name="topic">The topic to publish the message to.</param>
  /// <param name="payload">The message payload to send.</param>
  /// <param name="responseTopic">The response topic to subscribe to to in order to wait for response to this request (optional).</param>
  /// <returns>A task representing the asynchronous publish operation.</returns>
  /// <exception cref="InvalidOperationException">Thrown when the MQTT client is not connected to the broker.</exception>
  Task<MqttClientPublishResult> PublishAsync(string topic, string payload, string? responseTopic = null);

  /// <summary>
  /// Subscribes to the specified topic and registers a handler for incoming messages.
  /// The subscription is tracked for reconnection recovery.
  /// </summary>
  /// <param name="topic">Topic to subscribe to</param>
  /// <param name="handler">Handler to invoke when a message is received (payload, clientId, topic, correlationId, responseTopic)</param>
  /// <param name="cancellationToken">Cancellation token</param>
  Task SubscribeAsync(string topic, Func<string, string, string, string, string, Task> handler, CancellationToken cancellationToken);

  /// <summary>
  /// Disconnects from the MQTT broker, publishes the offline status for the sensor, and unsubscribes from the command topic.
  /// </summary>
  Task StopAsync(CancellationToken cancellationToken);

  #endregion
}
