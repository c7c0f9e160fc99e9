namespace UXDivers.Navigation;

/// <summary>
/// Lifecycle hooks a view or its view model may implement; the outlet calls them on the view and on
/// its data context. Hooks a type has no use for may be left out.
/// </summary>
public interface IActivatable
{
    void OnActivate(NavigationRequest navigationRequest) { }

    void OnDeactivate() { }
}

public interface IActivatableAsync
{
    Task OnActivateAsync(NavigationRequest navigationRequest, CancellationToken cancellationToken);

    Task OnDeactivateAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Called once, when the view and view model are created for a journal entry, with that entry's
/// parameters.
/// </summary>
public interface IInitializable
{
    void OnInitialized(INavigationParameters parameters);
}

public interface IInitializableAsync
{
    Task OnInitializedAsync(INavigationParameters parameters, CancellationToken cancellationToken) => Task.CompletedTask;
}
