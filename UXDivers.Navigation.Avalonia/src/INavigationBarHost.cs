/*
 * Defines a single contract: an implementer is handed an ITargetPresenter through Update and
 * returns nothing.
 */
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia;

public interface INavigationBarHost
{
	void Update(ITargetPresenter viewPresenter);
}
