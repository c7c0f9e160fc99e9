/*
 * Declares a chainable step that marks a registration as an outlet target.
 */
namespace UXDivers.Navigation.Resolution;
public interface IOutletConfigurationBuilder<T>
{
    IOutletConfigurationBuilder<T> AsOutletTarget(string outletName);
}
