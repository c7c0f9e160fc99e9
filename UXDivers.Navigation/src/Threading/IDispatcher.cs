using System;
using System.Threading.Tasks;

namespace UXDivers.Navigation.Threading
{
    /// <summary>
    /// Provides thread dispatching capabilities to invoke actions on the UI thread.
    /// </summary>
    public interface IDispatcher
    {
        /// <summary>
        /// Invokes an action on the UI thread.
        /// </summary>
        /// <param name="action">The action to execute on the UI thread.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task InvokeOnUIThreadAsync(Action action);

        /// <summary>
        /// Invokes a function on the UI thread and returns the result.
        /// </summary>
        /// <typeparam name="T">The return type of the function.</typeparam>
        /// <param name="func">The function to execute on the UI thread.</param>
        /// <returns>A task representing the asynchronous operation with the function's result.</returns>
        Task<T> InvokeOnUIThreadAsync<T>(Func<T> func);

        /// <summary>
        /// Invokes an async function on the UI thread.
        /// </summary>
        /// <param name="asyncAction">The async function to execute on the UI thread.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task InvokeOnUIThreadAsync(Func<Task> asyncAction);

        /// <summary>
        /// Invokes an async function on the UI thread and returns the result.
        /// </summary>
        /// <typeparam name="T">The return type of the function.</typeparam>
        /// <param name="asyncFunc">The async function to execute on the UI thread.</param>
        /// <returns>A task representing the asynchronous operation with the function's result.</returns>
        Task<T> InvokeOnUIThreadAsync<T>(Func<Task<T>> asyncFunc);

        /// <summary>
        /// Gets a value indicating whether the current thread is the UI thread.
        /// </summary>
        /// <returns>True if on the UI thread; otherwise, false.</returns>
        bool IsOnUIThread();

        /// <summary>
        /// Throws an InvalidOperationException if not on the UI thread.
        /// </summary>
        void ThrowIfNotOnUIThread();
    }
}
