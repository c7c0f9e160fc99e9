namespace UXDivers.Navigation.Outlets;

/// <summary>
/// A host that is told which outlet it shows once its handler has created one.
/// </summary>
public interface IOutletAware
{
    IOutlet? Outlet { set; }
}
