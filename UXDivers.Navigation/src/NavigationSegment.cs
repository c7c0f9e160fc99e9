/*
 * One step of a navigation path: a target name, which Back segments leave null, a kind, and
 * parameters. The parameters are always wrapped in a new NavigationParameters, so Parameters is
 * never null. ToString renders the step as text.
 */
namespace UXDivers.Navigation;

public class NavigationSegment
{
    public NavigationSegment(string? targetName, NavigationSegmentType type = NavigationSegmentType.Normal, IDictionary<string, object?>? parameters = null)
    {
        TargetName = targetName;
        Type = type;
        Parameters = new NavigationParameters(parameters);
    }

    public NavigationSegment(string? targetName, NavigationSegmentType type = NavigationSegmentType.Normal, params (string key, object? value)[] parameters)
    {
        TargetName = targetName;
        Type = type;
        Parameters = new NavigationParameters(parameters);
    }
    
    public string? TargetName { get; }
    
    public NavigationSegmentType Type { get; }
    
    public INavigationParameters Parameters { get; }
    
    public bool IsModal => Type == NavigationSegmentType.Modal;
    
    /// <summary>
    /// Builds prefix + name + query, e.g. a Modal segment "Details" with id=5 gives
    /// "modal:Details?id=5", and a Back segment with no parameters gives ".."; keys and values are
    /// not escaped.
    /// </summary>
    public override string ToString()
    {
        var parameterString = Parameters.Any()
            ? "?" + string.Join("&", Parameters.Select(kvp => $"{kvp.Key}={kvp.Value}"))
            : string.Empty;
        
        string typeString;
        switch (Type)
        {
            case NavigationSegmentType.Modal:
                typeString = "modal:";
                break;
            case NavigationSegmentType.Back:
                typeString = "..";
                break;
            case NavigationSegmentType.Normal:
                typeString = string.Empty;
                break;
            // Any value outside the three known kinds throws rather than rendering.
            default:
                throw new InvalidOperationException($"Unsupported navigation segment type: {Type}");
        }

        return typeString + TargetName + parameterString;
    }
}
