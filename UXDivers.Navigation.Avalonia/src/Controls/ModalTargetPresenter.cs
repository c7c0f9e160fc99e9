/*
 * Presents navigation targets shown modally, adding nothing to its base.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace UXDivers.Navigation.Avalonia.Controls;

public class ModalTargetPresenter : TargetPresenterBase
{
}
