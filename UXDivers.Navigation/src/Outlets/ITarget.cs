/*
 * Describes a node in a tree of targets, with a parent, children, an optional presenter and
 * initialization that can be awaited.
 */
using System.Threading.Tasks;
namespace UXDivers.Navigation.Outlets;
public interface ITarget
{
    bool HasPresenter { get; }
    bool IsInitialized { get; }

    ITarget? Parent { get; }
    ITargetCollection Children { get; }

    ITargetPresenter GetTargetPresenter();
    bool TryGetTargetPresenter(out ITargetPresenter? targetPresenter);

    Task<bool> WaitForInitializationAsync();
}
