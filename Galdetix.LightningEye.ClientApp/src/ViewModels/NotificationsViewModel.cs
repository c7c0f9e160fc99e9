/*
 * Keeps two bindable lists of notifications, current and older, in step with the notifications
 * service, and shows them in a dialog. It copies both lists once when built and again each time
 * the service raises its change event, then works out whether both lists are empty. The close
 * command asks the dialog service to close the dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galdetix.LightningEye.ClientApp.Services;
using Galdetix.LightningEye.Shared.Models;
using Galdetix.LightningEye.SharedUI.Services;
using Galdetix.LightningEye.SharedUI.ViewModels;
using UXDivers.Navigation;

namespace Galdetix.LightningEye.ClientApp.ViewModels;

public partial class NotificationsViewModel : BaseDialogViewModel, IInitializableAsync
{
    [ObservableProperty]
    private ObservableCollection<Notification> currentNotifications = new();

    [ObservableProperty]
    private ObservableCollection<Notification> olderNotifications = new();

    [ObservableProperty]
    private bool isEmpty;

    private readonly IDialogService _dialogService;
    private readonly INotificationsService _notificationsService;

    public NotificationsViewModel(IDialogService dialogService, INotificationsService notificationsService)
    {
        _dialogService = dialogService;
        _notificationsService = notificationsService;

        _notificationsService.NotificationsChanged += OnNotificationsChanged;

        SyncNotifications();
        // Sets the backing field rather than IsEmpty, so no change notification is raised while
        // the object is still being built.
        isEmpty = currentNotifications.Count == 0 && olderNotifications.Count == 0;
    }

    private void OnNotificationsChanged(object? sender, EventArgs e)
    {
        // Post queues the refresh on the UI thread, so the bound collections are only changed
        // there, even when the event comes from another thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            SyncNotifications();
            // Uses the generated property so that bound views are told the flag changed.
            IsEmpty = CurrentNotifications.Count == 0 && OlderNotifications.Count == 0;
        });
    }

    private void SyncNotifications()
    {
        var newCurrent = _notificationsService.CurrentNotifications;
        var newOlder = _notificationsService.OlderNotifications;

        // Sync CurrentNotifications
        SyncCollection(CurrentNotifications, newCurrent);

        // Sync OlderNotifications
        SyncCollection(OlderNotifications, newOlder);
    }

    private static void SyncCollection(ObservableCollection<Notification> target,
        System.Collections.Generic.IReadOnlyList<Notification> source)
    {
        // Rebuilds the list in full, raising a reset and then one add per item, so order always
        // follows the source; an empty source leaves the list empty.
        target.Clear();
        foreach (var notification in source)
        {
            target.Add(notification);
        }
    }

    [RelayCommand]
    private async Task CloseDrawer()
    {
        await _dialogService.CloseDialog();
    }
}
