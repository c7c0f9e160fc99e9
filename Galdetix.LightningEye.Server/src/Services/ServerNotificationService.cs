/*
 * Turns health-change events into stored notifications and serves reads of them. The constructor
 * subscribes OnHealthChanged to IHealthService.HealthChanged. Each event goes to
 * ProcessHealthChangeAsync, which compares it with the last statuses kept in fields, collects any
 * notifications, and writes them through an IServerNotificationStore resolved from a new scope.
 * The query methods also open a scope per call, so no store instance outlives one operation.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.Server.Data.Stores;
using Galdetix.LightningEye.Shared.Models;

namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// Implementation of IServerNotificationService that listens to health changes
/// and creates notifications in the database.
/// </summary>
public class ServerNotificationService : IServerNotificationService
{
    /// <summary>
    /// Each read or write resolves its own store from a short-lived scope created through this
    /// factory.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHealthService _healthService;
    private readonly ILogger<ServerNotificationService> _logger;

    // Track previous statuses to detect changes
    private SerialHealthStatus? _lastSerialPortStatus;
    /// <summary>
    /// All of these start null, so the first non-null status seen for a component always counts as
    /// a change and yields a notification whose PreviousStatus is null.
    /// </summary>
    private HealthStatus? _lastSerialMqttStatus;
    private HealthStatus? _lastServerApiMqttStatus;
    private HealthStatus? _lastBrokerStatus;
    private string? _lastSerialPort;

    public ServerNotificationService(
        IServiceScopeFactory scopeFactory,
        IHealthService healthService,
        ILogger<ServerNotificationService> logger)
    {
        _scopeFactory = scopeFactory;
        _healthService = healthService;
        _logger = logger;

        // Subscribe to health changes
        _healthService.HealthChanged += OnHealthChanged;
    }

    public async Task<int> GetUnreadCountAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IServerNotificationStore>();
        return await store.GetUnreadCountAsync();
    }

    /// <summary>
    /// Only unread ids are passed on, and the mark call is skipped when there are none; e.g. a
    /// range holding three already-read notifications is returned with no store write.
    /// </summary>
    public async Task<List<ServerNotification>> GetByDateRangeAndMarkAsReadAsync(DateTimeOffset? from, DateTimeOffset? to)
    {
        using var scope = _scopeFactory.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IServerNotificationStore>();
        var notifications = await store.GetByDateRangeAsync(from, to);

        // Mark unread notifications as read
        var unreadIds = notifications.Where(n => !n.IsRead).Select(n => n.Id).ToList();
        if (unreadIds.Count > 0)
        {
            await store.MarkAsReadAsync(unreadIds);
        }

        return notifications;
    }

    /// <summary>
    /// Event handlers return void, so this is async void; the raiser does not wait for it, and the
    /// catch keeps an exception from escaping a method no caller can await.
    /// </summary>
    private async void OnHealthChanged(object? sender, HealthChangedEventArgs e)
    {
        try
        {
            await ProcessHealthChangeAsync(e);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing health change notification");
        }
    }

    /// <summary>
    /// Every check below runs for every event, so one event can add several notifications; e.g. a
    /// SerialReceiver event carrying Connected, a port name and a changed MqttStatus adds two.
    /// </summary>
    private async Task ProcessHealthChangeAsync(HealthChangedEventArgs e)
    {
        var notifications = new List<ServerNotification>();

        // Check Serial Port connection changes
        if (e.Component == "SerialReceiver")
        {
            // Port connected
            if (e.SerialPortStatus == SerialHealthStatus.Connected && !string.IsNullOrEmpty(e.SerialPort))
            {
                // Added on every such event without consulting _lastSerialPortStatus, so repeated
                // Connected reports each produce a notification.
                notifications.Add(new ServerNotification
                {
                    Type = ServerNotificationType.SerialPortConnected,
                    Component = "SerialReceiver",
                    CurrentStatus = (int)SerialHealthStatus.Connected,
                    Details = e.SerialPort,
                    CreatedAt = DateTimeOffset.UtcNow
                });
                _lastSerialPort = e.SerialPort;
            }

            // Port not connected
            if (e.SerialPortStatus != null)
            {
                if (e.SerialPortStatus != SerialHealthStatus.Connected)
                {
                    // Only notify if the status changed
                    if (_lastSerialPortStatus != e.SerialPortStatus)
                    {
                        // Reached only when the non-Connected status differs from the stored one,
                        // so two identical non-Connected events in a row give one notification,
                        // and Connected followed by another status records Connected as
                        // PreviousStatus.
                        notifications.Add(new ServerNotification
                        {
                            Type = ServerNotificationType.SerialPortDisconnected,
                            Component = "SerialReceiver",
                            PreviousStatus = (int?)_lastSerialPortStatus,
                            CurrentStatus = (int)e.SerialPortStatus.Value,
                            Details = e.SerialPort,
                            CreatedAt = DateTimeOffset.UtcNow
                        });
                    }
                }
            }
        }

        // Stored after the comparison above so that it sees the previous event's value, and done
        // for any component whose event carries a serial status, not only SerialReceiver.
        if (e.SerialPortStatus != null)
        {
            _lastSerialPortStatus = e.SerialPortStatus;
        }

        // Check Serial Receiver MQTT status changes
        if (e.Component == "SerialReceiver" && e.MqttStatus != null)
        {
            if (_lastSerialMqttStatus != e.MqttStatus)
            {
                notifications.Add(new ServerNotification
                {
                    Type = ServerNotificationType.SerialReceiverMqttStatusChanged,
                    Component = "SerialReceiver",
                    PreviousStatus = (int?)_lastSerialMqttStatus,
                    CurrentStatus = (int)e.MqttStatus.Value,
                    CreatedAt = DateTimeOffset.UtcNow
                });
                _lastSerialMqttStatus = e.MqttStatus;
            }
        }

        // Check ServerApi MQTT status changes
        if (e.Component == "ServerApi" && e.MqttStatus != null)
        {
            if (_lastServerApiMqttStatus != e.MqttStatus)
            {
                notifications.Add(new ServerNotification
                {
                    Type = ServerNotificationType.ServerApiMqttStatusChanged,
                    Component = "ServerApi",
                    PreviousStatus = (int?)_lastServerApiMqttStatus,
                    CurrentStatus = (int)e.MqttStatus.Value,
                    CreatedAt = DateTimeOffset.UtcNow
                });
                _lastServerApiMqttStatus = e.MqttStatus;
            }
        }

        // Check MQTT Broker status changes
        if (e.Component == "BrokerMqtt" && e.BrokerStatus != null)
        {
            if (_lastBrokerStatus != e.BrokerStatus)
            {
                notifications.Add(new ServerNotification
                {
                    Type = ServerNotificationType.MqttBrokerStatusChanged,
                    Component = "BrokerMqtt",
                    PreviousStatus = (int?)_lastBrokerStatus,
                    CurrentStatus = (int)e.BrokerStatus.Value,
                    CreatedAt = DateTimeOffset.UtcNow
                });
                _lastBrokerStatus = e.BrokerStatus;
            }
        }

        // Save notifications to database
        if (notifications.Count > 0)
        {
            using var scope = _scopeFactory.CreateScope();
            var store = scope.ServiceProvider.GetRequiredService<IServerNotificationStore>();

            // Writes are awaited one at a time; if one throws, the rest are not written and the
            // error reaches the catch in OnHealthChanged, while the last-status fields have
            // already been updated.
            foreach (var notification in notifications)
            {
                await store.AddAsync(notification);
                _logger.LogInformation(
                    "Server notification created: {Type} - {Component}",
                    notification.Type,
                    notification.Component);
            }
        }
    }
}

/// <summary>
/// Event args for health change events.
/// </summary>
public class HealthChangedEventArgs : EventArgs
{
    /// <summary>
    /// Compared by exact string equality with SerialReceiver, ServerApi and BrokerMqtt; any other
    /// value, including this empty default, adds no notification but can still update the last
    /// serial status.
    /// </summary>
    public string Component { get; set; } = string.Empty;
    public string? SerialPort { get; set; }
    /// <summary>
    /// A null status means the event says nothing about it; every check skips nulls and leaves the
    /// stored last value unchanged.
    /// </summary>
    public SerialHealthStatus? SerialPortStatus { get; set; }
    public HealthStatus? MqttStatus { get; set; }
    public HealthStatus? BrokerStatus { get; set; }
}
