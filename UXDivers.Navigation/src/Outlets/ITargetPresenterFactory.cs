/*
 * Declares presenter creation from a target, outlet and journal entry, which returns a result
 * object and accepts an optional cancellation token.
 */
using System.Threading;
using UXDivers.Navigation.Journal;
namespace UXDivers.Navigation.Outlets;
public interface ITargetPresenterFactory
{
    ITargetPresenterCreationResult Create(ITarget target, IOutlet outlet, INavigationJournalEntry entry, CancellationToken cancellationToken = default);
}
