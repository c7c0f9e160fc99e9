namespace UXDivers.Navigation;

public interface INavigationParameters : IDictionary<string, object?>
{
}

/// <summary>
/// Copies the given values, so later changes to the source dictionary do not reach the navigation.
/// </summary>
public class NavigationParameters : Dictionary<string, object?>, INavigationParameters
{
    public NavigationParameters(IDictionary<string, object?>? parameters) : base(parameters ?? new Dictionary<string, object?>())
    {
    }

    public NavigationParameters(params (string key, object? value)[] parameters)
    {
        foreach (var (key, value) in parameters) this[key] = value;
    }
}
