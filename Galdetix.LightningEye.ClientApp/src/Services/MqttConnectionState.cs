/*
 * Connection lifecycle states; Disconnected is the zero default.
 */
namespace Galdetix.LightningEye.ClientApp.Services;

public enum MqttConnectionState { Disconnected, Connecting, Connected }
