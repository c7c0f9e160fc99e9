using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ServerApp.Models;
using Galdetix.LightningEye.ServerApp.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;

namespace Galdetix.LightningEye.ServerApp.ViewModels;

public partial class NotificationsViewModel : ViewModelBase, IActivatableAsync
{
	#region Private Fields

	private readonly ILogger<NotificationsViewModel> _logger;
	private readonly INotificationService _notificationService;

	#endregion

	#region Observable Properties

	[ObservableProperty] private ObservableCollection<ServerAppNotification> newNotifications = new();

	[ObservableProperty] private ObservableCollection<ServerAppNotification> oldNotifications = new();

	[ObservableProperty] private bool isEmpty;

	private int _lastKnownCount;

	#endregion

	#region Constructors

	public NotificationsViewModel(
		INotificationService notificationService,
		ILogger<NotificationsViewModel> logger)
	{
		this._notificationService = notificationService;
		this._logger = logger;
	}

	#endregion
    
    #region Lifecycle Methods

    public async Task OnActivateAsync(NavigationRequest navigationRequest, CancellationToken cancellationToken)
    {
	    // The load happens before subscribing, and the baseline count is taken after the load so
	    // the first event compares against the state just shown.
	    await LoadNotificationsAsync();
	    _lastKnownCount = _notificationService.UnreadCount;
	    _notificationService.UnreadCountChanged += OnUnreadCountChanged;
    }

    public async Task OnDeactivateAsync(CancellationToken cancellationToken)
    {
	    // Unsubscribing on deactivation stops a hidden page from reloading and keeps the service
	    // from holding this view model.
	    _notificationService.UnreadCountChanged -= OnUnreadCountChanged;
    }

    #endregion
    
	#region Private Methods

	private async Task LoadNotificationsAsync()
	{
		try
		{
			var notifications = (await _notificationService.GetNotificationsAsync()).ToList();

			var newList = notifications.Where(n => !n.IsRead).ToList();
			var oldList = notifications.Where(n => n.IsRead).ToList();

			// Both lists are split off the UI thread and then applied together, so the bound
			// collections and IsEmpty change in one UI pass.
			Dispatcher.UIThread.Post(() =>
			{
				SyncCollection(NewNotifications, newList);
				SyncCollection(OldNotifications, oldList);
				IsEmpty = NewNotifications.Count == 0 && OldNotifications.Count == 0;
			});
		}
		catch (Exception ex)
		{
			// A failure leaves the previously shown lists and IsEmpty as they were.
			_logger.LogError(ex, "Failed to load notifications");
		}
	}

    private void OnUnreadCountChanged(int count)
    {
        // Only a rise in the unread count triggers a reload; a drop, such as marking items read,
        // just updates the baseline. From 3 to 5 reloads, from 5 to 4 does not.
        var increased = count > _lastKnownCount;
        _lastKnownCount = count;

        if (!increased)
        {
            return;
        }

        Dispatcher.UIThread.Post(async () =>
        {
            await LoadNotificationsAsync();
        });
    }

	private static void SyncCollection(
		ObservableCollection<ServerAppNotification> target,
		IReadOnlyList<ServerAppNotification> source)
	{
		// The collection instances are kept and refilled rather than replaced, so bindings stay
		// attached to the same objects.
		target.Clear();
		foreach (var item in source)
			target.Add(item);
	}
	#endregion
}
