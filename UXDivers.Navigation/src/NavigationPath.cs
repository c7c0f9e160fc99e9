/*
 * A path is an absolute-or-relative flag plus a segment list. Every AddSegment overload ends in
 * the one that appends, so segments keep call order.
 */
namespace UXDivers.Navigation;

/// <summary>
/// Ordered segments to apply to an outlet's journal; an absolute path first clears the history.
/// </summary>
public class NavigationPath
{
    private readonly List<NavigationSegment> _segments = [];

    public NavigationPath(bool isAbsolute)
    {
        IsAbsolute = isAbsolute;
    }

    public bool IsAbsolute { get; }

    /// <summary>
    /// Hands out the live list behind a read-only interface, so segments added later show up
    /// through it.
    /// </summary>
    public IReadOnlyList<NavigationSegment> Segments => _segments;

    public bool Empty() => _segments.Count == 0;

    public void AddSegment(string? targetName, NavigationSegmentType type, IDictionary<string, object?>? parameters)
        => AddSegment(new NavigationSegment(targetName, type, parameters));

    public void AddSegment(string? targetName, NavigationSegmentType type, params (string key, object? value)[] parameters)
        => AddSegment(new NavigationSegment(targetName, type, parameters));

    public void AddSegment(NavigationSegment segment) => _segments.Add(segment);
}
