using UXDivers.Navigation.Threading;
using Avalonia.Threading;
namespace UXDivers.Navigation.Avalonia.Helpers
{
	/// <summary>
	/// Every overload runs the delegate inline when already on the UI thread, so a caller on that
	/// thread never waits for a later dispatcher cycle and exceptions propagate straight to the
	/// awaiting caller.
	/// </summary>
	internal class AvaloniaDispatcher : UXDivers.Navigation.Threading.IDispatcher
	{
		/// <summary>
		/// Invokes an action on the UI thread. If the current thread is the UI thread, the action will be executed directly.
		/// </summary>
		/// <param name="action">The action to be invoked on the UI thread.</param>
		/// <exception cref="ArgumentNullException">Thrown if the <paramref name="action"/> is null.</exception>
		public async Task InvokeOnUIThreadAsync(Action action)
		{
			 ArgumentNullException.ThrowIfNull(action);
			// Dispatching from the UI thread would only queue the action behind pending work;
			// running it directly keeps the order of side effects the caller expects.
			if (Dispatcher.UIThread.CheckAccess())
			{
				action();
			}
			else
			{
				// From a background thread the action is queued to the UI thread and the returned
				// task completes only after it has run there.
				await Dispatcher.UIThread.InvokeAsync(action);
			}
		}

		/// <summary>
		/// Invokes a function on the UI thread. If the current thread is the UI thread, the function will be executed directly.
		/// </summary>
		/// <typeparam name="T">The type of the result returned by the function.</typeparam>
		/// <param name="func">The function to be invoked on the UI thread.</param>
		/// <returns>A task that represents the result of the function if the dispatcher is on the UI thread, 
		/// otherwise the result of the function executed on the UI thread.</returns>
		/// <exception cref="ArgumentNullException">Thrown if the <paramref name="func"/> is null.</exception>
		public async Task<T> InvokeOnUIThreadAsync<T>(Func<T> func)
		{
			ArgumentNullException.ThrowIfNull(func);

			if (Dispatcher.UIThread.CheckAccess())
			{
				// The result comes back synchronously here, wrapped in an already completed task.
				return func();
			}

			return await Dispatcher.UIThread.InvokeAsync(func);
		}

		/// <summary>
		/// Invokes an asynchronous action on the UI thread.
		/// </summary>
		/// <param name="asyncAction">The asynchronous action to invoke.</param>
		/// <returns>A task representing the asynchronous operation.</returns>
		/// <exception cref="ArgumentNullException">Thrown when the <paramref name="asyncAction"/> is null.</exception>
		public async Task InvokeOnUIThreadAsync(Func<Task> asyncAction)
		{
			ArgumentNullException.ThrowIfNull(asyncAction);

			if (Dispatcher.UIThread.CheckAccess())
			{
				// Execute the asynchronous action directly.
				await asyncAction();
			}
			else
			{
				// This overload of InvokeAsync awaits the returned task, so completion means the
				// async action finished, not only that it started.
				await Dispatcher.UIThread.InvokeAsync(asyncAction);
			}
		}

		/// <summary>
		/// Invokes an asynchronous function on the UI thread.
		/// </summary>
		/// <typeparam name="T">The type of the result returned by the function.</typeparam>
		/// <param name="asyncFunc">The asynchronous function to be invoked on the UI thread.</param>
		/// <returns>A task that represents the result of the function if the dispatcher is on the UI thread, 
		/// otherwise the result of the function executed on the UI thread.</returns>
		/// <exception cref="ArgumentNullException">Thrown if the <paramref name="asyncFunc"/> is null.</exception>
		public async Task<T> InvokeOnUIThreadAsync<T>(Func<Task<T>> asyncFunc)
		{
			ArgumentNullException.ThrowIfNull(asyncFunc);

			if (Dispatcher.UIThread.CheckAccess())
			{
				return await asyncFunc();
			}

			// The inner task is awaited too, so the caller receives the value of T rather than a
			// nested task.
			return await Dispatcher.UIThread.InvokeAsync(asyncFunc);
		}

		/// <summary>
		/// Checks if the current thread is the UI thread.
		/// </summary>
		/// <returns>True if the current thread is the UI thread, otherwise false.</returns>
		public bool IsOnUIThread()
		{
			return Dispatcher.UIThread.CheckAccess();
		}

		/// <summary>
		/// Throws an <see cref="InvalidOperationException"/> if the current thread is not the UI thread.
		/// </summary>
		/// <exception cref="InvalidOperationException">Thrown when the current thread is not the UI thread.</exception>
		public void ThrowIfNotOnUIThread()
		{
			// This uses the same CheckAccess test as the invoke methods, so a caller that passes
			// here would get inline execution from them.
			if (!IsOnUIThread())
			{
				throw new InvalidOperationException("Must be called on the UI thread.");
			}
		}
	}
}
