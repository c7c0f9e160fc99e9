/*
 * Declares supplying a presenter for given content, outlet and journal entry.
 */
using UXDivers.Navigation.Journal;
namespace UXDivers.Navigation.Outlets;
public interface ITargetPresenterProvider
{
    ITargetPresenter ProvideForContent(object content, IOutlet outlet, INavigationJournalEntry journalEntry);
}
