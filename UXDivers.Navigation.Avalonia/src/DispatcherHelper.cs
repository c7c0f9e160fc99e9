using System;
using System.Threading.Tasks;
using Avalonia.Threading;

/// <summary>
/// Provides helper methods for UI thread operations and thread marshaling.
/// This is the Avalonia equivalent of CommunityToolkit.Mvvm.ComponentModel.DispatcherHelper.
/// </summary>
public static class DispatcherHelper
{
    /// <summary>
    /// Invokes an action on the UI thread.
    /// If already on the UI thread, executes immediately. Otherwise, posts to the UI thread.
    /// </summary>
    /// <param name="action">The action to execute on the UI thread</param>
    /// <param name="priority">The dispatcher priority for the operation</param>
    public static void InvokeOnUIThread(Action action, DispatcherPriority priority = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        // On the UI thread the action runs synchronously, so the caller sees its effects and
        // exceptions immediately; from other threads it is only queued and this returns before it
        // runs.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            // Post is fire-and-forget: exceptions thrown by the action surface on the dispatcher,
            // not to the caller.
            Dispatcher.UIThread.Post(action, priority);
        }
    }

    /// <summary>
    /// Invokes an action on the UI thread and waits for completion.
    /// If already on the UI thread, executes immediately. Otherwise, waits for the UI thread to process the action.
    /// </summary>
    /// <param name="action">The action to execute on the UI thread</param>
    /// <param name="priority">The dispatcher priority for the operation</param>
    /// <returns>A task that completes when the action has been executed</returns>
    public static async Task InvokeOnUIThreadAsync(Action action, DispatcherPriority priority = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Running inline on the UI thread avoids queuing behind other work and avoids waiting on
        // the thread the caller already holds.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            await Dispatcher.UIThread.InvokeAsync(action, priority);
        }
    }

    /// <summary>
    /// Invokes a function on the UI thread and waits for the result.
    /// If already on the UI thread, executes immediately. Otherwise, waits for the result.
    /// </summary>
    /// <typeparam name="T">The return type of the function</typeparam>
    /// <param name="func">The function to execute on the UI thread</param>
    /// <param name="priority">The dispatcher priority for the operation</param>
    /// <returns>A task that returns the result of the function</returns>
    public static async Task<T> InvokeOnUIThreadAsync<T>(Func<T> func, DispatcherPriority priority = default)
    {
        ArgumentNullException.ThrowIfNull(func);

        // An exception from func is thrown directly here but arrives through the awaited task on
        // the other path.
        if (Dispatcher.UIThread.CheckAccess())
        {
            return func();
        }

        return await Dispatcher.UIThread.InvokeAsync(func, priority);
    }

    /// <summary>
    /// Invokes an async action on the UI thread.
    /// If already on the UI thread, executes immediately. Otherwise, waits for the UI thread to process the action.
    /// </summary>
    /// <param name="asyncAction">The async action to execute on the UI thread</param>
    /// <param name="priority">The dispatcher priority for the operation</param>
    /// <returns>A task that completes when the action has been executed</returns>
    public static async Task InvokeOnUIThreadAsync(
        Func<Task> asyncAction,
        DispatcherPriority priority = default)
    {
        ArgumentNullException.ThrowIfNull(asyncAction);

        // The inline path awaits the task on the current context, so continuations stay on the UI
        // thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            await asyncAction();
        }
        else
        {
            // The dispatcher runs asyncAction and the awaited operation completes only when the
            // returned task finishes, not merely when it starts.
            await Dispatcher.UIThread.InvokeAsync(asyncAction, priority);
        }
    }

    /// <summary>
    /// Invokes an async function on the UI thread and waits for the result.
    /// If already on the UI thread, executes immediately. Otherwise, waits for the result.
    /// </summary>
    /// <typeparam name="T">The return type of the function</typeparam>
    /// <param name="asyncFunc">The async function to execute on the UI thread</param>
    /// <param name="priority">The dispatcher priority for the operation</param>
    /// <returns>A task that returns the result of the async function</returns>
    public static async Task<T> InvokeOnUIThreadAsync<T>(
        Func<Task<T>> asyncFunc,
        DispatcherPriority priority = default)
    {
        ArgumentNullException.ThrowIfNull(asyncFunc);

        // Same ordering as the non-generic overload: the result is returned only after the inner
        // task completes.
        if (Dispatcher.UIThread.CheckAccess())
        {
            return await asyncFunc();
        }

        return await Dispatcher.UIThread.InvokeAsync(asyncFunc, priority);
    }

    /// <summary>
    /// Checks if the current thread is the UI thread.
    /// </summary>
    /// <returns>True if on UI thread, false otherwise</returns>
    public static bool IsOnUIThread()
    {
        return Dispatcher.UIThread.CheckAccess();
    }

    /// <summary>
    /// Ensures the current thread is the UI thread, throws <see cref="InvalidOperationException"/> if not.
    /// </summary>
    internal static void ThrowIfNotOnUIThread()
    {
        // Guard for members that touch UI objects, which must only be used from the UI thread.
        if (!IsOnUIThread())
        {
            throw new InvalidOperationException("Must be called on the UI thread.");
        }
    }
}
