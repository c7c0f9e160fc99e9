namespace UXDivers.Navigation.Outlets;

/// <summary>
/// Keeps the handler of each UI host that names an outlet.
/// </summary>
public interface IOutletHandlerManager
{
    void RegisterHost(string outletName, object outletHost);

    void UnregisterHost(string outletName);
}
