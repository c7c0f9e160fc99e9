/*
 * Copies a view's attached Shell navigation bar settings onto a NavigationBar and gives the bar a
 * back command. The command holds the bar weakly and follows the bar's attached outlet identifier.
 * It resolves the outlet manager and navigation service from the bar's scope, and it is executable
 * only while that outlet can go back. It listens to that outlet's journal, and CanExecuteChanged
 * is raised when the journal state or the identifier changes, with journal changes marshalled to
 * the UI thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using UXDivers.Navigation;
using UXDivers.Navigation.Avalonia;
using UXDivers.Navigation.Avalonia.Controls;
using UXDivers.Navigation.Avalonia.Scopes;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia.Helpers.Extensions;

public static class NavigationBarExtensions
{
    public static void UpdateFromView(this NavigationBar navigationBar, Control? viewControl)
    {
        if (viewControl is null)
            return;
        // Visibility, header, header template, back button and background all come from the view's
        // attached Shell properties.
        navigationBar.SetValue(Visual.IsVisibleProperty, Shell.GetIsNavigationBarShown(viewControl));
        navigationBar.SetValue(NavigationBar.HeaderProperty, Shell.GetNavigationBarHeader(viewControl));
        navigationBar.SetValue(NavigationBar.HeaderTemplateProperty, Shell.GetNavigationBarHeaderTemplate(viewControl));
        navigationBar.SetValue(NavigationBar.HasBackButtonProperty, Shell.GetNavigationBarHasBackButton(viewControl));
        navigationBar.SetValue(NavigationBar.BackgroundProperty, Shell.GetNavigationBarBackground(viewControl));
    }

    public static void UpdateFromViewHost(this NavigationBar navigationBar, ITargetPresenter viewPresenter)
    {
        if (viewPresenter is null)
        {
            // With no presenter the bar is hidden and keeps its other values.
            navigationBar.IsVisible = false;
            return;
        }

        navigationBar.UpdateFromView(viewPresenter.Content as Control);
        navigationBar.UpdateBackCommandFromViewHost(viewPresenter);
        // DataContext is bound to the presenter's data context observable, so the bar's bindings
        // resolve against the presenter's data context.
        navigationBar.Bind(NavigationBar.DataContextProperty, viewPresenter.GetDataContextObservable());
    }

    public static void UpdateBackCommandFromViewHost(this NavigationBar navigationBar, ITargetPresenter viewPresenter)
    {
        if (viewPresenter is null)
            return;
        (navigationBar.GetValue(NavigationBar.BackCommandProperty) as NavigateBackCommand)?.Dispose();
        // The command depends only on the bar; it finds the outlet later through the bar's
        // attached outlet identifier, not through viewPresenter.
        var command = new NavigateBackCommand(navigationBar);
        navigationBar.SetValue(NavigationBar.BackCommandProperty, command);
    }

    private class NavigateBackCommand : ICommand, IDisposable
    {
        /// <summary>
        /// Held weakly so the command does not keep the bar alive; once the bar is collected,
        /// CanExecute returns false and Execute does nothing.
        /// </summary>
        private readonly WeakReference<Control> _navigationBar;
        private IDisposable? _journalSubscription;
        private IDisposable? _identifierSubscription;
        /// <summary>
        /// The last identifier reported by the observable; it stays null until one is reported.
        /// </summary>
        private OutletIdentifier? _currentOutletIdentifier;

        public NavigateBackCommand(Control navigationBar)
        {
            _navigationBar = new WeakReference<Control>(navigationBar);
            _identifierSubscription = navigationBar.GetObservable(OutletProperties.OutletIdentifierProperty)
                .Subscribe(OnOutletIdentifierChanged);
            // GetObservable reports the current value on subscription, so the journal subscription
            // is usually set already; this call rebuilds it for the same identifier.
            UpdateJournalSubscription();
        }

        public void Dispose()
        {
            _identifierSubscription?.Dispose();
            _identifierSubscription = null;
            _journalSubscription?.Dispose();
            _journalSubscription = null;
        }

        private Control? NavigationBar
        {
            get
            {
                _navigationBar.TryGetTarget(out var navigationBar);
                return navigationBar;
            }
        }

        public event EventHandler? CanExecuteChanged;

        public void NotifyCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object? parameter)
        {
            var navigationBar = NavigationBar;
            if (navigationBar is null)
                return false;
            // The identifier is read fresh from the bar rather than taken from
            // _currentOutletIdentifier.
            var outletIdentifier = OutletProperties.GetOutletIdentifier(navigationBar);
            if (outletIdentifier is null)
                return false;

            var outletManager = ScopeRegistry.GetScopeService<IOutletManager>(navigationBar);
            if (outletManager is null)
                return false;

            // An identifier with no registered outlet gives false.
            return outletManager.GetOutlet(outletIdentifier)?.CanGoBack ?? false;
        }

        public void Execute(object? parameter)
        {
            // CanExecute is not checked again here; NavigateBackAsync returns quietly if the bar,
            // identifier or service is missing.
            AwaitAndThrowIfFailed(NavigateBackAsync());
        }

        /// <summary>
        /// Awaiting in an async void method rethrows a failed navigation on the synchronization
        /// context instead of leaving it inside an unobserved task.
        /// </summary>
        private static async void AwaitAndThrowIfFailed(Task executionTask)
        {
            await executionTask;
        }

        private async Task NavigateBackAsync()
        {
            var navigationBar = NavigationBar;
            if (navigationBar is null)
                return;
            var outletIdentifier = OutletProperties.GetOutletIdentifier(navigationBar);
            if (outletIdentifier is null)
                return;

            var navigationService = ScopeRegistry.GetScopeService<INavigationService>(navigationBar);
            if (navigationService is null)
                return;

            // Navigates back by outlet name only; the scope comes from the navigation service
            // resolved for the bar.
            await navigationService.NavigateBackAsync(outletIdentifier.Name, null, default);
        }

        private void OnOutletIdentifierChanged(OutletIdentifier? outletIdentifier)
        {
            _currentOutletIdentifier = outletIdentifier;
            UpdateJournalSubscription();
            // A new identifier can point at a different outlet, so listeners re-query CanExecute.
            NotifyCanExecuteChanged();
        }

        private void UpdateJournalSubscription()
        {
            // The old journal subscription is released first, so only the current outlet's journal
            // raises notifications.
            _journalSubscription?.Dispose();
            _journalSubscription = null;

            var navigationBar = NavigationBar;
            if (navigationBar is null || _currentOutletIdentifier is null)
                return;
            var outletManager = ScopeRegistry.GetScopeService<IOutletManager>(navigationBar);
            if (outletManager is null)
                return;

            var outlet = outletManager.GetOutlet(_currentOutletIdentifier);
            // If no outlet is registered yet under this identifier, there is no journal
            // subscription until the identifier changes again.
            if (outlet is not null)
            {
                _journalSubscription = outlet.Journal.StateChanged
                    .Subscribe(JournalOnStateChanged);
            }
        }

        private void JournalOnStateChanged(NavigationJournalStateChangedEventArgs args)
        {
            // The notification runs on the UI thread, where controls bound to the command re-query
            // CanExecute.
            DispatcherHelper.InvokeOnUIThread(NotifyCanExecuteChanged);
        }
    }
}
