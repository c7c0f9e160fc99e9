/*
 * Declares a disposable presenter that hosts behaviors, is set up with a target, content and data
 * context, and holds an assignable outlet.
 */
using System;
using UXDivers.Navigation.Behaviors;
namespace UXDivers.Navigation.Outlets;
public interface ITargetPresenter : IBehaviorHost<ITargetPresenter>, IDisposable
{
    IOutlet? Outlet { get; set; }

    object? Content { get; }
    object? DataContext { get; }

    IObservable<object?> GetDataContextObservable();

    void SetupForTarget(ITarget target, object? content, object? dataContext);
}
