/*
 * Builds a target presenter for a journal entry. It resolves the view from the service provider,
 * and a view model when the resolution info names one, and asks the presenter provider for a
 * presenter. It binds the target, view and view model, sets the outlet and applies the registered
 * presenter behaviors. Initialization through IInitializable and then IInitializableAsync is
 * dispatched to the UI thread, and its task is returned in the result rather than awaited.
 * Resolution failures come back as a failed result instead of an exception.
 */
using Avalonia.Threading;
using UXDivers.Navigation.Avalonia.Helpers;

using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Outlets;
using UXDivers.Navigation.Resolution;

namespace UXDivers.Navigation.Avalonia;

/// <summary>
/// Defines a factory component responsible for creating a reified <see cref="ITargetPresenter"/> instance
/// containing all the required objects as defined by an <see cref="IOutlet"/> for navigation presentation.
/// </summary>
internal class TargetPresenterFactory : ITargetPresenterFactory
{
    private readonly ITargetPresenterProvider _targetProvider;
    private readonly IServiceProvider _serviceProvider;
    private readonly IBehaviorRegistry<ITargetPresenter> _behaviorRegistry;

    public TargetPresenterFactory(
       IServiceProvider serviceProvider,
       ITargetPresenterProvider targetProvider,
       IBehaviorRegistry<ITargetPresenter> behaviorRegistry)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _targetProvider = targetProvider ?? throw new ArgumentNullException(nameof(targetProvider));
        _behaviorRegistry = behaviorRegistry ?? throw new ArgumentNullException(nameof(behaviorRegistry));
    }

    /// <inheritdoc/>
    public ITargetPresenterCreationResult Create(ITarget target, IOutlet outlet, INavigationJournalEntry journalEntry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(journalEntry);

        var viewType = journalEntry.ResolutionInfo.TargetType;

        object viewInstance = null;
        object viewModelInstance = null;
        // The try covers only service resolution, so a missing registration or an exception from a
        // constructor the container runs becomes a Failed result with no presenter.
        try
        {
            // Resolve the view using DI.
            viewInstance = _serviceProvider.GetService(viewType) ?? throw new InvalidOperationException($"View of type {viewType.FullName} could not be resolved from the service container. Ensure the view is registered in the DI container.");

            // Optionally resolve the viewmodel using DI if the resolution info is of type IViewNavigationResolutionInfo.
            if (journalEntry.ResolutionInfo is IViewNavigationResolutionInfo viewInfo && viewInfo.ViewModelType is { } viewModelType)
            {
                // A view model is resolved only when ResolutionInfo is an
                // IViewNavigationResolutionInfo with a non-null ViewModelType; otherwise
                // viewModelInstance stays null.
                viewModelInstance = _serviceProvider.GetService(viewModelType) ?? throw new InvalidOperationException($"ViewModel of type {viewModelType.FullName} could not be resolved from the service container. Ensure the ViewModel is registered in the DI container.");
            }
        }
        catch (Exception exception)
        {
            return TargetPresenterCreationResult.Failed(exception);
        }

        // The provider is given the view, the outlet and the entry, so its choice of presenter can
        // depend on the entry's type or the outlet's handler.
        var viewPresenter = _targetProvider.ProvideForContent(viewInstance, outlet, journalEntry);

        viewPresenter.SetupForTarget(target, viewInstance, viewModelInstance);

        // Always set the outlet after associating with the target.
        viewPresenter.Outlet = outlet;

        // Apply the registered behaviors.
        _behaviorRegistry.ApplyBehaviors(viewPresenter, _serviceProvider);

        // The returned task completes with true once both initialization passes finish. Any error
        // is rethrown wrapped in a new Exception, with the original as its inner exception.
        var initializeTask = DispatcherHelper.InvokeOnUIThreadAsync(async () =>
        {
            try
            {
                await OnInitializeAsync(viewPresenter, journalEntry.Parameters, cancellationToken);

                return true;
            }
            catch (Exception e)
            {
                throw new Exception($"Error during OnInitialized lifecycle event: {e.Message}", e);
            }
        });

        return TargetPresenterCreationResult.Success(viewPresenter, initializeTask);
    }

    /// <summary>
    /// Method called to initialize the content and view model.
    /// </summary>
    protected virtual async Task OnInitializeAsync(ITargetPresenter viewPresenter, INavigationParameters parameters, CancellationToken cancellationToken)
    {
        // A presenter without content skips initialization, and the task still completes with
        // true.
        if (viewPresenter?.Content is null)
        {
            return;
        }

        // Sync sequence.
        viewPresenter.Content.ApplyToTargetAndDataContext<IInitializable>(
            initializable => initializable.OnInitialized(parameters));

        // Async sequence.
        await viewPresenter.Content.ApplyToTargetAndDataContextAsync<IInitializableAsync>(
            initializable => initializable.OnInitializedAsync(parameters, cancellationToken));
    }

    /// <summary>
    /// Represents the result of a target presenter creation operation.
    /// </summary>
    private record TargetPresenterCreationResult : ITargetPresenterCreationResult
    {
        private TargetPresenterCreationResult(bool succeeded, ITargetPresenter targetPresenter, Task<bool> initializeTask, Exception exception)
        {
            Succeeded = succeeded;
            TargetPresenter = targetPresenter;
            InitializeTask = initializeTask;
            Exception = exception;
        }

        public bool Succeeded { get; }

        public ITargetPresenter TargetPresenter { get; }

        public Task<bool> InitializeTask { get; }

        public Exception Exception { get; }

        /// <summary>
        /// Failed carries only the exception; Success carries the presenter and the initialization
        /// task, with a null exception.
        /// </summary>
        public static TargetPresenterCreationResult Failed(Exception exception)
            => new(false, null, null, exception);

        public static TargetPresenterCreationResult Success(ITargetPresenter target, Task<bool> initializeTask)
            => new(true, target, initializeTask, null);
    }
}
