/*
 * Adds the Avalonia layer on top of the core scope configuration. It passes the caller's registry
 * builder and an empty per-scope callback to the core method, then registers one shared
 * WindowsService as IWindowsService.
 */
using Microsoft.Extensions.DependencyInjection;
using UXDivers.Navigation.Scopes;
using UXDivers.Navigation.Avalonia.Windows;

namespace UXDivers.Navigation.Avalonia
{
    public static partial class DependencyInjectionExtensions
    {
        public static IServiceCollection ConfigureScopes(
            this IServiceCollection services,
            Action<IScopeRegistryBuilder> scopeRegistryBuilder)
        {
            return services
                .ConfigureScopes(
                    ConfigureScope,
                    scopeRegistryBuilder)
                .AddSingleton<IWindowsService, WindowsService>();
        }
        
        /// <summary>
        /// Intentionally empty, so scopes receive no extra Avalonia-specific services.
        /// </summary>
        private static void ConfigureScope(IServiceCollection services)
        {
        }
    }
}
