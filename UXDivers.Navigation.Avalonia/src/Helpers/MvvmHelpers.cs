using Avalonia;
using Avalonia.VisualTree;

namespace UXDivers.Navigation.Avalonia.Helpers
{
	/// <summary>
	/// Both methods can run the action twice: once on the target and once on its DataContext, when
	/// both match T.
	/// </summary>
	internal static class MvvmHelpers
	{
		public static async Task ApplyToTargetAndDataContextAsync<T>(this object? target, Func<T, Task> action)
		{
			// check if the target object is T and apply the action
			if (target is T t)
			{
				// The target is handled first and awaited before its DataContext is checked, so
				// the two calls never overlap.
				await action(t);
			}

			// check if the target object is an Visual and apply the action to the DataContext
			if (target is Visual visual &&
				((StyledElement)visual)?.DataContext is T dataContext)
			{
				// A null DataContext fails the type test and is skipped.
				await action(dataContext);
			}
		}

		public static void ApplyToTargetAndDataContext<T>(this object? target, Action<T> action)
		{
			// check if the target object is T and apply the action
			if (target is T t)
			{
				action(t);
			}

			// check if the target object is an Visual and apply the action to the DataContext
			if (target is Visual visual &&
				((StyledElement)visual)?.DataContext is T dataContext)
			{
				action(dataContext);
			}
		}
	}
}
