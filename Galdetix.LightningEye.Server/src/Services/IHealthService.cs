using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Monitors and tracks health status of all system components.
/// Provides event-driven updates when health status changes.
/// </summary>
public interface IHealthService
{
  /// <summary>
  /// Event raised when health status changes for any component.
  /// Subscribers are notified with updated health snapshot and timestamp.
  /// </summary>
  event EventHandler<HealthChangedEventArgs> HealthChanged;

  /// <summary>
  /// Gets the current aggregated health status of all components.
  /// </summary>
  Health CurrentHealth { get; }
  /// <summary>
  /// Gets the current serial receiver health status.
  /// </summary>
  SerialReceieverHealth SerialReceiverHealth { get; }
  /// <summary>
  /// Gets the current server API health status.
  /// </summary>
  ServerAPIHealth ServerApiHealth { get; }
  /// <summary>
  /// Gets the current MQTT broker health status.
  /// </summary>
  BrokerMqttHealth BrokerMqttHealth { get; }

  /// <summary>
  /// Updates serial receiver component health including port, status, and data received time.
  /// </summary>
  void UpdateSerialReceiverHealth(string serialPort, SerialHealthStatus serialPortStatus, DateTimeOffset? lastDataReceived, HealthStatus mqttStatus);
  /// <summary>
  /// Updates serial receiver component port, status, and connection health status
  /// </summary>
  void UpdateSerialReceiverHealth(string serialPort, SerialHealthStatus serialPortStatus, DateTimeOffset? lastDataReceived);
  /// <summary>
  /// Updates serial receiver serial port status.
  /// </summary>
  void UpdateSerialReceiverPort(string serialPort);
  /// <summary>
  /// Updates serial receiver connection mqtt status.
  /// </summary>
  void UpdateSerialReceiverMqttHealth(HealthStatus mqttStatus);
  /// <summary>
  /// Updates serial receiver port status.
  /// </summary>
  void UpdateSerialReceiverPortStatus(SerialHealthStatus serialPortStatus);
  /// <summary>
  /// Updates serial receiver last date received.
  /// </summary>
  void UpdateSerialReceiverLastDataReceived(DateTimeOffset? lastDataReceived);

  /// <summary>
  /// Updates server API component health status and MQTT connection state.
  /// </summary>
  void UpdateServerApiHealth(HealthStatus apiStatus, HealthStatus mqttStatus);
  /// <summary>
  /// Updates server API connection mqtt status.
  /// </summary>
  void UpdateServerApiMqttHealth(HealthStatus mqttStatus);
  /// <summary>
  /// Updates server API status.
  /// </summary>
  void UpdateServerApiStatus(HealthStatus apiStatus);

  /// <summary>
  /// Updates MQTT broker component health status.
  /// </summary>
  void UpdateBrokerMqttHealth(HealthStatus mqttStatus, int connectedClients);
  /// <summary>
  /// Updates broker mqtt status.
  /// </summary>
  void UpdateBrokerMqttStatus(HealthStatus mqttStatus);

  /// <summary>
  /// Updates the broker mqtt connected clients count.
  /// </summary>
  void BrokerMqttClientConnected();

  /// <summary>
  /// Updates broker mqtt connected clients count on disconnect.
  /// </summary>
  void BrokerMqttClientDisconnected();
}
