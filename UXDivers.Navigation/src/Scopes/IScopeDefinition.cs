/*
 * Describes a kind of scope by its id and the services it adds to each scope.
 */
using Microsoft.Extensions.DependencyInjection;

namespace UXDivers.Navigation.Scopes
{
    public interface IScopeDefinition
    {
        string Id { get; }

        void ConfigureServices(IServiceCollection services);

        public static string DefaultId => "$default";
    }
}
