/*
 * Holds the current health of the serial receiver, the server API and the MQTT broker, with one
 * object per component, and raises HealthChanged when a compared status field changes. The
 * multi-argument update methods replace a component's whole object, while the single-field methods
 * edit the existing object in place. CurrentHealth builds a new Health on each call but reuses
 * those component objects. An earlier snapshot therefore sees later in-place edits but not later
 * replacements. Events fire on the caller's thread after the new state is stored, so handlers read
 * updated values.
 */
using Microsoft.Extensions.Hosting.WindowsServices;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Service for tracking and managing health status of various components.
/// </summary>
public class HealthService : IHealthService
{
	/// <summary>
	/// Initializes a new instance of the HealthService class.
	/// </summary>
	public HealthService ()
	{
		// Initialize with default values
		SerialReceiverHealth = new SerialReceieverHealth
		{
			SerialPort = string.Empty,
			SerialPortStatus = SerialHealthStatus.NotConnected,
			LastDataReceived = null,
			MqttStatus = HealthStatus.Disconnected
		};

		// The API and broker start as Connected and the MQTT links as Disconnected; an update that
		// sets these same values raises no event.
		ServerApiHealth = new ServerAPIHealth
		{
			ApiStatus = HealthStatus.Connected,
			MqttStatus = HealthStatus.Disconnected
		};

		BrokerMqttHealth = new BrokerMqttHealth
		{
			BrokerStatus = HealthStatus.Connected,
			ConnectedClients = 0
		};
	}

	/// <summary>
	/// Event triggered when health status changes.
	/// </summary>
	public event EventHandler<HealthChangedEventArgs>? HealthChanged;

	/// <inheritdoc />
	public SerialReceieverHealth SerialReceiverHealth { get; private set; }

	/// <inheritdoc />
	public ServerAPIHealth ServerApiHealth { get; private set; }

	/// <inheritdoc />
	public BrokerMqttHealth BrokerMqttHealth { get; private set; }

	/// <inheritdoc />
	public Health CurrentHealth => new()
	{
		SerialReceiverHealth = SerialReceiverHealth,
		ServerAPIHealth = ServerApiHealth,
		BrokerMqttHealth = BrokerMqttHealth,
		IsRunningAsService = WindowsServiceHelpers.IsWindowsService()
	};

	/// <inheritdoc />
	public void UpdateSerialReceiverHealth (string serialPort, SerialHealthStatus serialPortStatus, DateTimeOffset? lastDataReceived, HealthStatus mqttStatus)
	{
		// Old statuses are read before replacement so the comparison sees the previous state; a
		// change in port name or LastDataReceived alone raises no event.
		var oldSerialStatus = SerialReceiverHealth.SerialPortStatus;
		var oldMqttStatus = SerialReceiverHealth.MqttStatus;

		SerialReceiverHealth = new SerialReceieverHealth
		{
			SerialPort = serialPort,
			SerialPortStatus = serialPortStatus,
			LastDataReceived = lastDataReceived,
			MqttStatus = mqttStatus
		};

		// Trigger health changed event if status changed
		if (oldSerialStatus != serialPortStatus || oldMqttStatus != mqttStatus)
		{
			// Both statuses are sent even when only one of them changed.
			HealthChanged?.Invoke(this, new HealthChangedEventArgs
			{
				Component = "SerialReceiver",
				SerialPort = serialPort,
				SerialPortStatus = serialPortStatus,
				MqttStatus = mqttStatus
			});
		}
	}

	/// <inheritdoc />
	public void UpdateSerialReceiverHealth (string serialPort, SerialHealthStatus serialPortStatus, DateTimeOffset? lastDataReceived)
	{
		// This overload carries the previous MQTT status into the new object and compares only the
		// serial status.
		var oldMqttStatus = SerialReceiverHealth.MqttStatus;
		var oldSerialStatus = SerialReceiverHealth.SerialPortStatus;

		SerialReceiverHealth = new SerialReceieverHealth
		{
			SerialPort = serialPort,
			SerialPortStatus = serialPortStatus,
			LastDataReceived = lastDataReceived,
			MqttStatus = oldMqttStatus
		};

		// Trigger health changed event if status changed
		if (oldSerialStatus != serialPortStatus)
		{
			// No MqttStatus is given in these arguments.
			HealthChanged?.Invoke(this, new HealthChangedEventArgs
			{
				Component = "SerialReceiver",
				SerialPort = serialPort,
				SerialPortStatus = serialPortStatus
			});
		}
	}

	/// <inheritdoc />
	public void UpdateSerialReceiverPort (string serialPort)
	{
		// This edits the current object in place and raises no event.
		SerialReceiverHealth.SerialPort = serialPort;
	}

	/// <inheritdoc />
	public void UpdateSerialReceiverPortStatus (SerialHealthStatus serialPortStatus)
	{
		var oldStatus = SerialReceiverHealth.SerialPortStatus;
		// This writes into the existing object, so snapshots already returned by CurrentHealth
		// show the new status too.
		SerialReceiverHealth.SerialPortStatus = serialPortStatus;

		// Trigger health changed event if status changed
		if (oldStatus != serialPortStatus)
		{
			HealthChanged?.Invoke(this, new HealthChangedEventArgs
			{
				Component = "SerialReceiver",
				SerialPort = SerialReceiverHealth.SerialPort,
				SerialPortStatus = serialPortStatus
			});
		}
	}

	/// <inheritdoc />
	public void UpdateSerialReceiverMqttHealth (HealthStatus mqttStatus)
	{
		var oldStatus = SerialReceiverHealth.MqttStatus;
		SerialReceiverHealth.MqttStatus = mqttStatus;

		// Trigger health changed event if status changed
		if (oldStatus != mqttStatus)
		{
			HealthChanged?.Invoke(this, new HealthChangedEventArgs
			{
				Component = "SerialReceiver",
				SerialPort = SerialReceiverHealth.SerialPort,
				MqttStatus = mqttStatus
			});
		}
	}

	/// <inheritdoc />
	public void UpdateSerialReceiverLastDataReceived (DateTimeOffset? lastDataReceived)
	{
		// Timestamp updates raise no event, and null clears the value.
		SerialReceiverHealth.LastDataReceived = lastDataReceived;
	}

	/// <inheritdoc />
	public void UpdateServerApiHealth (HealthStatus apiStatus, HealthStatus mqttStatus)
	{
		// Only the MQTT status is compared, so changing ApiStatus from Connected to Disconnected
		// with MQTT unchanged replaces the object but raises no event.
		var oldStatus = ServerApiHealth.MqttStatus;

		ServerApiHealth = new ServerAPIHealth
		{
			ApiStatus = apiStatus,
			MqttStatus = mqttStatus
		};

		// Trigger health changed event if status changed
		if (oldStatus != mqttStatus)
		{
			HealthChanged?.Invoke(this, new HealthChangedEventArgs
			{
				Component = "ServerApi",
				MqttStatus = mqttStatus
			});
		}
	}

	/// <inheritdoc />
	public void UpdateServerApiMqttHealth (HealthStatus mqttStatus)
	{
		var oldStatus = ServerApiHealth.MqttStatus;
		ServerApiHealth.MqttStatus = mqttStatus;

		// Trigger health changed event if status changed
		if (oldStatus != mqttStatus)
		{
			HealthChanged?.Invoke(this, new HealthChangedEventArgs
			{
				Component = "ServerApi",
				MqttStatus = mqttStatus
			});
		}
	}

	/// <inheritdoc />
	public void UpdateServerApiStatus (HealthStatus apiStatus)
	{
		// This raises no event, in line with UpdateServerApiHealth, which also ignores API status
		// changes.
		ServerApiHealth.ApiStatus = apiStatus;
	}

	/// <inheritdoc />
	public void UpdateBrokerMqttHealth (HealthStatus mqttStatus, int connectedClients)
	{
		// A changed client count alone raises no event; only BrokerStatus is compared.
		var oldStatus = BrokerMqttHealth.BrokerStatus;

		BrokerMqttHealth = new BrokerMqttHealth
		{
			BrokerStatus = mqttStatus,
			ConnectedClients = connectedClients
		};

		// Trigger health changed event if status changed
		if (oldStatus != mqttStatus)
		{
			HealthChanged?.Invoke(this, new HealthChangedEventArgs
			{
				Component = "BrokerMqtt",
				BrokerStatus = mqttStatus
			});
		}
	}

	/// <inheritdoc />
	public void UpdateBrokerMqttStatus (HealthStatus mqttStatus)
	{
		var oldStatus = BrokerMqttHealth.BrokerStatus;
		BrokerMqttHealth.BrokerStatus = mqttStatus;

		// Trigger health changed event if status changed
		if (oldStatus != mqttStatus)
		{
			HealthChanged?.Invoke(this, new HealthChangedEventArgs
			{
				Component = "BrokerMqtt",
				BrokerStatus = mqttStatus
			});
		}
	}

	/// <inheritdoc />
	public void BrokerMqttClientConnected ()
	{
		// UpdateBrokerMqttHealth overwrites this running count with its argument.
		BrokerMqttHealth.ConnectedClients++;
	}

	/// <inheritdoc />
	public void BrokerMqttClientDisconnected ()
	{
		// The guard keeps the count at zero or above, so a disconnect with no counted connect,
		// such as one after the count was reset to 0, is ignored.
		if (BrokerMqttHealth.ConnectedClients > 0)
			BrokerMqttHealth.ConnectedClients--;
	}
}
