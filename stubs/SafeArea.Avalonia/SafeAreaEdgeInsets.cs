// Stand-in for the unserved SafeArea.Avalonia package: only the edge-insets value that
// UXDivers.Navigation.Avalonia uses for its presenters' ContentEdgeInsets.
namespace SafeArea;

/// <summary>
/// Insets, in device-independent pixels, kept clear of each edge of the content.
/// </summary>
public readonly record struct SafeAreaEdgeInsets(double Left, double Top, double Right, double Bottom)
{
    public SafeAreaEdgeInsets(double uniform) : this(uniform, uniform, uniform, uniform)
    {
    }
}
