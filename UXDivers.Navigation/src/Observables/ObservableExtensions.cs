namespace UXDivers.Navigation.Observables;

/// <summary>
/// Provides extension methods for <see cref="IObservable{T}"/> to support Subscribe overloads.
/// </summary>
public static class ObservableExtensions
{
    /// <summary>
    /// Subscribes an observer with the specified OnNext action.
    /// </summary>
    /// <typeparam name="T">The type of the observed elements.</typeparam>
    /// <param name="source">The source observable.</param>
    /// <param name="onNext">The action to perform when an element is produced.</param>
    /// <returns>An IDisposable that can be used to unsubscribe.</returns>
    public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (onNext == null)
            throw new ArgumentNullException(nameof(onNext));

        return source.Subscribe(new ActionObserver<T>(onNext));
    }

    /// <summary>
    /// Subscribes an observer with the specified OnNext and OnError actions.
    /// </summary>
    /// <typeparam name="T">The type of the observed elements.</typeparam>
    /// <param name="source">The source observable.</param>
    /// <param name="onNext">The action to perform when an element is produced.</param>
    /// <param name="onError">The action to perform if an error occurs.</param>
    /// <returns>An IDisposable that can be used to unsubscribe.</returns>
    public static IDisposable Subscribe<T>(
        this IObservable<T> source,
        Action<T> onNext,
        Action<Exception> onError)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (onNext == null)
            throw new ArgumentNullException(nameof(onNext));
        if (onError == null)
            throw new ArgumentNullException(nameof(onError));

        return source.Subscribe(new ActionObserver<T>(onNext, onError));
    }

    /// <summary>
    /// Subscribes an observer with the specified OnNext, OnError, and OnCompleted actions.
    /// </summary>
    /// <typeparam name="T">The type of the observed elements.</typeparam>
    /// <param name="source">The source observable.</param>
    /// <param name="onNext">The action to perform when an element is produced.</param>
    /// <param name="onError">The action to perform if an error occurs.</param>
    /// <param name="onCompleted">The action to perform when the observable sequence completes.</param>
    /// <returns>An IDisposable that can be used to unsubscribe.</returns>
    public static IDisposable Subscribe<T>(
        this IObservable<T> source,
        Action<T> onNext,
        Action<Exception> onError,
        Action onCompleted)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (onNext == null)
            throw new ArgumentNullException(nameof(onNext));
        if (onError == null)
            throw new ArgumentNullException(nameof(onError));
        if (onCompleted == null)
            throw new ArgumentNullException(nameof(onCompleted));

        return source.Subscribe(new ActionObserver<T>(onNext, onError, onCompleted));
    }

    /// <summary>
    /// Subscribes an observer with the specified OnNext and OnCompleted actions.
    /// </summary>
    /// <typeparam name="T">The type of the observed elements.</typeparam>
    /// <param name="source">The source observable.</param>
    /// <param name="onNext">The action to perform when an element is produced.</param>
    /// <param name="onCompleted">The action to perform when the observable sequence completes.</param>
    /// <returns>An IDisposable that can be used to unsubscribe.</returns>
    public static IDisposable Subscribe<T>(
        this IObservable<T> source,
        Action<T> onNext,
        Action onCompleted)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (onNext == null)
            throw new ArgumentNullException(nameof(onNext));
        if (onCompleted == null)
            throw new ArgumentNullException(nameof(onCompleted));

        // onError is null here, so exceptions from the source or thrown by onNext are silently
        // dropped instead of reaching any handler.
        return source.Subscribe(new ActionObserver<T>(onNext, onError: null, onCompleted));
    }

    /// <summary>
    /// Projects each element of a sequence into a new form.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of the source sequence.</typeparam>
    /// <typeparam name="TResult">The type of the elements of the result sequence.</typeparam>
    /// <param name="source">A sequence of values to invoke a transform function on.</param>
    /// <param name="selector">A transform function to apply to each element.</param>
    /// <returns>An IObservable{TResult} whose elements are the result of invoking the transform function
    /// on each element of the source.</returns>
    public static IObservable<TResult> Select<TSource, TResult>(
        this IObservable<TSource> source,
        Func<TSource, TResult> selector)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (selector == null)
            throw new ArgumentNullException(nameof(selector));

        return new SelectObservable<TSource, TResult>(source, selector);
    }

    /// <summary>
    /// Filters the elements of an observable sequence based on a predicate.
    /// </summary>
    /// <typeparam name="T">The type of the elements.</typeparam>
    /// <param name="source">The source observable.</param>
    /// <param name="predicate">A function to test each element for a condition.</param>
    /// <returns>An IObservable{T} that contains elements from the input sequence that satisfy the condition.</returns>
    public static IObservable<T> Where<T>(this IObservable<T> source, Func<T, bool> predicate)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (predicate == null)
            throw new ArgumentNullException(nameof(predicate));

        return new WhereObservable<T>(source, predicate);
    }

    /// <summary>
    /// Casts observable items to a specified type.
    /// </summary>
    /// <typeparam name="TResult">The type to cast to.</typeparam>
    /// <param name="source">Observable source of object items.</param>
    /// <returns>Observable sequence of cast items.</returns>
    public static IObservable<TResult> Cast<TResult>(this IObservable<object> source)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        // A direct cast, so an item of another type makes the selector throw, and SelectObserver
        // turns that into OnError for the subscriber.
        return source.Select<object, TResult>((item) => (TResult)item);
    }

    /// <summary>
    /// Filters and casts observable items to a specified type, removing null values.
    /// </summary>
    /// <typeparam name="TResult">The type to cast to and filter for.</typeparam>
    /// <param name="source">Observable source of object items.</param>
    /// <returns>Observable sequence of non-null items of the specified type.</returns>
    public static IObservable<TResult> OfType<TResult>(this IObservable<object> source)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        // Null items fail the type test, so they are dropped rather than cast; the cast after the
        // filter cannot fail.
        return source.Where((item) => item is TResult).Select((item) => (TResult)item);
    }

    /// <summary>
    /// An observer implementation that invokes actions when handling notifications.
    /// </summary>
    /// <typeparam name="T">The type of the observed elements.</typeparam>
    private class ActionObserver<T> : IObserver<T>
    {
        private readonly Action<T> _onNext;
        private readonly Action<Exception>? _onError;
        private readonly Action? _onCompleted;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionObserver{T}"/> class
        /// with the specified OnNext action.
        /// </summary>
        /// <param name="onNext">The action to perform when an element is produced.</param>
        public ActionObserver(Action<T> onNext)
        {
            _onNext = onNext ?? throw new ArgumentNullException(nameof(onNext));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionObserver{T}"/> class
        /// with the specified OnNext and OnError actions.
        /// </summary>
        /// <param name="onNext">The action to perform when an element is produced.</param>
        /// <param name="onError">The action to perform if an error occurs.</param>
        public ActionObserver(Action<T> onNext, Action<Exception>? onError)
        {
            _onNext = onNext ?? throw new ArgumentNullException(nameof(onNext));
            _onError = onError;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionObserver{T}"/> class
        /// with the specified OnNext, OnError, and OnCompleted actions.
        /// </summary>
        /// <param name="onNext">The action to perform when an element is produced.</param>
        /// <param name="onError">The action to perform if an error occurs.</param>
        /// <param name="onCompleted">The action to perform when the observable sequence completes.</param>
        public ActionObserver(Action<T> onNext, Action<Exception>? onError, Action? onCompleted)
        {
            _onNext = onNext ?? throw new ArgumentNullException(nameof(onNext));
            _onError = onError;
            _onCompleted = onCompleted;
        }

        /// <summary>
        /// An exception thrown by the onNext action is routed to the onError action, or dropped if
        /// none was given; it never propagates back to the source.
        /// </summary>
        public void OnNext(T value)
        {
            try
            {
                _onNext(value);
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        /// <summary>
        /// Any exception from the error handler is swallowed, so a faulty handler cannot break the
        /// publisher that is calling it.
        /// </summary>
        public void OnError(Exception error)
        {
            try
            {
                _onError?.Invoke(error);
            }
            catch
            {
                // Exceptions in error handlers are swallowed to prevent observer pattern violation
            }
        }

        /// <summary>
        /// Completion handler exceptions are swallowed for the same reason as in OnError.
        /// </summary>
        public void OnCompleted()
        {
            try
            {
                _onCompleted?.Invoke();
            }
            catch
            {
                // Exceptions in completion handlers are swallowed to prevent observer pattern violation
            }
        }
    }

    /// <summary>
    /// An observable implementation that projects each element of a source sequence into a new form.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of the source sequence.</typeparam>
    /// <typeparam name="TResult">The type of the elements of the result sequence.</typeparam>
    private class SelectObservable<TSource, TResult> : IObservable<TResult>
    {
        private readonly IObservable<TSource> _source;
        private readonly Func<TSource, TResult> _selector;

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectObservable{TSource, TResult}"/> class.
        /// </summary>
        /// <param name="source">A sequence of values to invoke a transform function on.</param>
        /// <param name="selector">A transform function to apply to each element.</param>
        public SelectObservable(IObservable<TSource> source, Func<TSource, TResult> selector)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _selector = selector ?? throw new ArgumentNullException(nameof(selector));
        }

        /// <summary>
        /// Each subscription wraps the observer in its own SelectObserver, and the returned
        /// IDisposable is the source's own subscription handle.
        /// </summary>
        public IDisposable Subscribe(IObserver<TResult> observer)
        {
            if (observer == null)
                throw new ArgumentNullException(nameof(observer));

            return _source.Subscribe(new SelectObserver(_selector, observer));
        }

        /// <summary>
        /// An observer implementation that transforms source elements into result elements.
        /// </summary>
        private class SelectObserver : IObserver<TSource>
        {
            private readonly Func<TSource, TResult> _selector;
            private readonly IObserver<TResult> _observer;

            /// <summary>
            /// Initializes a new instance of the <see cref="SelectObserver"/> class.
            /// </summary>
            /// <param name="selector">A transform function to apply to each element.</param>
            /// <param name="observer">The observer to notify about the transformed elements.</param>
            public SelectObserver(Func<TSource, TResult> selector, IObserver<TResult> observer)
            {
                _selector = selector ?? throw new ArgumentNullException(nameof(selector));
                _observer = observer ?? throw new ArgumentNullException(nameof(observer));
            }

            /// <summary>
            /// Exceptions from the selector or from the downstream OnNext are both forwarded as
            /// OnError rather than thrown to the source.
            /// </summary>
            public void OnNext(TSource value)
            {
                try
                {
                    var result = _selector(value);
                    _observer.OnNext(result);
                }
                catch (Exception ex)
                {
                    _observer.OnError(ex);
                }
            }

            public void OnError(Exception error)
            {
                _observer.OnError(error);
            }

            public void OnCompleted()
            {
                _observer.OnCompleted();
            }
        }
    }

    /// <summary>
    /// An observable implementation that filters elements of a source sequence based on a predicate.
    /// </summary>
    /// <typeparam name="T">The type of the elements.</typeparam>
    private class WhereObservable<T> : IObservable<T>
    {
        private readonly IObservable<T> _source;
        private readonly Func<T, bool> _predicate;

        /// <summary>
        /// Initializes a new instance of the <see cref="WhereObservable{T}"/> class.
        /// </summary>
        /// <param name="source">An observable sequence whose elements to filter.</param>
        /// <param name="predicate">A function to test each element for a condition.</param>
        public WhereObservable(IObservable<T> source, Func<T, bool> predicate)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (observer == null)
                throw new ArgumentNullException(nameof(observer));

            return _source.Subscribe(new WhereObserver(_predicate, observer));
        }

        /// <summary>
        /// An observer implementation that filters elements based on a predicate.
        /// </summary>
        private class WhereObserver : IObserver<T>
        {
            private readonly Func<T, bool> _predicate;
            private readonly IObserver<T> _observer;

            /// <summary>
            /// Initializes a new instance of the <see cref="WhereObserver"/> class.
            /// </summary>
            /// <param name="predicate">A function to test each element for a condition.</param>
            /// <param name="observer">The observer to notify about elements that satisfy the condition.</param>
            public WhereObserver(Func<T, bool> predicate, IObserver<T> observer)
            {
                _predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
                _observer = observer ?? throw new ArgumentNullException(nameof(observer));
            }

            /// <summary>
            /// Items for which the predicate is false are skipped silently; a throwing predicate,
            /// or a throwing downstream OnNext, becomes OnError.
            /// </summary>
            public void OnNext(T value)
            {
                try
                {
                    if (_predicate(value))
                    {
                        _observer.OnNext(value);
                    }
                }
                catch (Exception ex)
                {
                    _observer.OnError(ex);
                }
            }

            public void OnError(Exception error)
            {
                _observer.OnError(error);
            }

            public void OnCompleted()
            {
                _observer.OnCompleted();
            }
        }
    }
}
