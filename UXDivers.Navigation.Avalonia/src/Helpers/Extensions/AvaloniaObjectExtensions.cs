using Avalonia;

namespace UXDivers.Navigation.Avalonia.Helpers.Extensions;

/// <summary>
/// The bindings follow the source live through its observables; they are not a one-time copy of the
/// values.
/// </summary>
public static class AvaloniaObjectExtensions
{
	public static void BindValuesFromSource(this AvaloniaObject target, 
		IEnumerable<KeyValuePair<AvaloniaProperty, AvaloniaProperty>> propertyMappings, AvaloniaObject source)
	{
		// Check if source or target is null
		if (source == null || target == null)
		{
			// A null source or target makes this method a silent no-op.
			return;
		}

		// Bind the values from the source to the target using the specified property mappings
		foreach (var propertyMapping in propertyMappings)
		{
			var sourceProperty = propertyMapping.Key;
			// Each pair maps a source property, as the key, to a target property, as the value.
			var targetProperty = propertyMapping.Value;

			// Check if the source property is set
			if (source.IsSet(sourceProperty))
			{
				// Get the binding from the source property and bind it to the target property
				var binding = source.GetObservable(sourceProperty).ToBinding();
				// Properties never set on the source are skipped, so the target keeps its own
				// values for those.
				target.Bind(targetProperty, binding);
			}
		}
	}
}
