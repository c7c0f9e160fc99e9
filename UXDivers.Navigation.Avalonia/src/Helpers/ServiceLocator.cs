namespace UXDivers.Navigation.Avalonia.Helpers
{
	/// <summary>
	/// A utility class that provides access to the current service provider.
	/// </summary>
	public class ServiceLocator
	{
		/// <summary>
		/// This is a single process-wide provider; calling Initialize again replaces it for all
		/// later lookups.
		/// </summary>
		private static IServiceProvider? s_services;

		/// <summary>
		/// Gets the current service provider.
		/// </summary>
		public static IServiceProvider Services =>
			s_services ?? throw new InvalidOperationException("ServiceLocator not initialized");

		/// <summary>
		/// Initializes the service locator with the service provider.
		/// </summary>
		/// <param name="services">The <see cref="IServiceProvider"/> instance use for resolving services.</param>
		public static void Initialize(IServiceProvider services)
		{
			// Services throws until this has run, so it must be called at startup before anything
			// resolves services.
			ArgumentNullException.ThrowIfNull(services);

			s_services = services;
		}
	}
}
