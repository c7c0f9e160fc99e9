using Avalonia.Interactivity;
using System;
using Avalonia;
using Avalonia.Controls;
using UXDivers.Navigation.Avalonia;
using UXDivers.Navigation.Avalonia.Behaviors;
using UXDivers.Navigation.Observables;
using UXDivers.Navigation.Outlets;

namespace ClientApp.Helpers;

public class ExtendedDelayedOutletRegisterBehavior : BaseOutletHandlerBehavior<Control>
{
    private IDisposable _outletChangedSubscription;
    private bool _initialSetupFinished = false;
    
    protected override void OnAttached()
    {
        base.OnAttached();
        //The template was not applied yet and we don't have any children from our ItemTemplate,
        //so we need to subscripe to the OutletChanged message.
        _outletChangedSubscription = Target.OutletChanged.Subscribe(OnOutletChanged);

        //If the template is already applied we will initialize the outlet
        TryRegisterOutlet();
    }

    private void OnOutletChanged(IOutletHandler.OutletChangedMessage message)
    {
        //When the outlet changes we unsubscribe from the message,
        _outletChangedSubscription?.Dispose();
        _outletChangedSubscription = null;
        // From here on the loaded check is bypassed, so registration can run even if HostTarget is
        // not loaded yet.
        _initialSetupFinished = true;
        
        // The handler stays attached, so every later Loaded calls TryRegisterOutlet and Initialize
        // again.
        HostTarget.Loaded += OnTargetLoaded;
    }

    protected override void OnDetached()
    {
        _outletChangedSubscription?.Dispose();
        _outletChangedSubscription = null;

        // Detach the handler so an outlet change does not keep calling into this behavior.
        HostTarget.Loaded -= OnTargetLoaded;
        base.OnDetached();
    }

    private void OnTargetLoaded(object sender, RoutedEventArgs e)
    {
        TryRegisterOutlet();
    }

    private bool TryRegisterOutlet()
    {
        var outletName = NavigationService.GetOutletName(HostTarget);

        // Without an outlet name nothing is registered, and the method returns false.
        if (string.IsNullOrEmpty(outletName))
        {
            return false;
        }
        
        // Registering needs the host loaded, or the outlet change seen first. In OnAttached this
        // is usually still false, so the subscription does the work.
        if (!HostTarget.IsLoaded && !_initialSetupFinished)
        {
            return false;
        }

        Target.Initialize(outletName);
        return true;
    }
}
