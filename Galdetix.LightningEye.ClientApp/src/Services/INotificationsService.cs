using Galdetix.LightningEye.Shared.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galdetix.LightningEye.ClientApp.Services;

/// <summary>
/// Splits the history API results into today's notifications and older ones.
/// </summary>
public interface INotificationsService
{
    Task LoadNotificationsAsync();

    /// <summary>
    /// Notifications from the history API for the current calendar day
    /// </summary>
    IReadOnlyList<Notification> CurrentNotifications { get; }

    /// <summary>
    /// Notifications from the history API older than the current day
    /// </summary>
    IReadOnlyList<Notification> OlderNotifications { get; }

    event EventHandler NotificationsChanged;
}
