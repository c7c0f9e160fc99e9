namespace UXDivers.Navigation.Outlets;

public interface IOutletHandlerRegistry
{
    /// <summary>
    /// Creates the handler registered for the host's type, or for one of its base types.
    /// </summary>
    IOutletHandler ProvideForHost(object outletHost);
}
