/*
 * Tracks the unread notification count, announced through an event and refreshed on demand, and
 * fetches notifications within an optional from/to range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galdetix.LightningEye.ServerApp.Models;

namespace Galdetix.LightningEye.ServerApp.Services;

public interface INotificationService
{
    event Action<int>? UnreadCountChanged;
    int UnreadCount { get; }
    Task<int> RefreshUnreadCountAsync();

    Task<IEnumerable<ServerAppNotification>> GetNotificationsAsync(
        DateTimeOffset? from = null,
        DateTimeOffset? to = null);
}
