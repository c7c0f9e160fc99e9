using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;

namespace UXDivers.Navigation.Observables;

/// <summary>
/// Simple observable pattern that directly matches the interfaces in System.
/// </summary>
/// <typeparam name="T">The object that provides notification information.</typeparam>
abstract class ObservableBase<T> : IObservable<T>
{
    /// <summary>
    /// Null marks the stream as completed or failed; after that no value is published again.
    /// </summary>
    List<IObserver<T>> _observers = [];
    Exception _error;

    /// <summary>
    /// True if there are one or more registered observers subscribed.
    /// </summary>
    public bool HasObservers => _observers?.Count > 0;

    /// <summary>
    /// Notify zero or more observers about the next value.
    /// </summary>
    protected void PublishNext(T value)
    {
        // Fast path without locking when the stream has already ended.
        if (Volatile.Read(ref _observers) is not null)
        {
            IObserver<T>[] toNotifyArr = null;
            var n = 0;
            IObserver<T> o = null, p = null, q = null;

            // copy observers out within the lock
            lock (this)
            {
                if (_observers == null) return;
                n = _observers.Count;

                // Up to three observers are copied into locals to avoid renting an array for the
                // common small cases.
                switch (n)
                {
                    case 3:
                        o = _observers[0];
                        p = _observers[1];
                        q = _observers[2];
                        goto case 0;
                    case 2:
                        o = _observers[0];
                        p = _observers[1];
                        goto case 0;
                    case 1:
                        o = _observers[0];
                        goto case 0;
                    case 0:
                        break;
                    default:
                        // A rented array may be longer than n, so only the first n slots are used.
                        toNotifyArr = ArrayPool<IObserver<T>>.Shared.Rent(n);
                        _observers.CopyTo(toNotifyArr);
                        break;
                }
            }

            // notification of the subscribers without locking
            if (o is not null)
            {
                o.OnNext(value);
                if (p is not null)
                {
                    p.OnNext(value);
                    if (q is not null)
                    {
                        q.OnNext(value);
                    }
                }
            }
            else if (toNotifyArr is not null)
            {
                var toNotify = toNotifyArr;
                for (var i = 0; i < n; i++)
                {
                    toNotify[i].OnNext(value);
                    // Slots are cleared so the pooled array keeps no observer alive.
                    toNotify[i] = null; // clear for pool
                }
                ArrayPool<IObserver<T>>.Shared.Return(toNotifyArr);
            }
        }
    }

    /// <summary>
    /// Completes the stream; subscribers will receive an OnCompleted event.
    /// </summary>
    protected void PublishCompleted()
    {
        if (Volatile.Read(ref _observers) is not null)
        {
            IObserver<T>[] toNotify;

            // copy observers out within the lock
            lock (this)
            {
                if (_observers == null) return;

                toNotify = _observers.ToArray();
                // Setting the list to null ends the stream; later Subscribe calls are told the
                // final state directly.
                Volatile.Write(ref _observers, null); // dereference
            }

            // notification of the subscribers without locking
            foreach (var observer in toNotify)
                observer.OnCompleted();
        }
    }

    /// <summary>
    /// Notifies any subscribing observers that an error occurred in the stream. 
    /// Once this method is called, any future value will not be published and the subscriber
    /// will receive the error event.
    /// </summary>
    protected void PublishError(Exception error)
    {
        if (Volatile.Read(ref _observers) is not null)
        {
            IObserver<T>[] toNotify;

            // copy observers out within the lock
            lock (this)
            {
                if (_observers == null) return;

                // The error is stored before the list is cleared, so a late subscriber receives
                // OnError, not OnCompleted.
                _error = error;
                toNotify = _observers.ToArray();
                Volatile.Write(ref _observers, null); // dereference
            }

            // notification of the subscribers without locking
            foreach (var observer in toNotify)
                observer.OnError(error);
        }
    }

    /// <summary>
    /// Subscribe to the observable. If the stream has already completed or failed, 
    /// the observer will be immediately notified with that state.
    /// </summary>
    public IDisposable Subscribe(IObserver<T> observer)
    {
        if (observer == null) throw new ArgumentNullException("observer");

        while (true)
        {
            if (Volatile.Read(ref _observers) is not null)
            {
                lock (this)
                {
                    // The stream ended between the check and the lock; the loop goes round and
                    // reports the final state.
                    if (_observers == null) continue;

                    _observers.Add(observer);
                    return new RemoveObserver(this, observer);
                }
            }

            if (_error is not null)
                observer.OnError(_error);
            else
                observer.OnCompleted();

            return new EmptyDisposable();
        }
    }

    void Remove(IObserver<T> observer)
    {
        if (Volatile.Read(ref _observers) is not null)
        {
            lock (this)
            {
                var observers = _observers;
                if (observers is not null)
                {
                    observers.Remove(observer);
                    if (observers.Count is 0)
                    {
                        // Releases the backing array once the last observer unsubscribes.
                        observers.TrimExcess();
                    }
                }
            }
        }
    }

    sealed class RemoveObserver : IDisposable
    {
        ObservableBase<T> _parent;
        IObserver<T> _observer;

        public RemoveObserver(ObservableBase<T> parent, IObserver<T> observer)
        {
            _parent = parent;
            Volatile.Write(ref _observer, observer);
        }

        public void Dispose()
        {
            var observer = _observer;
            // Exchange makes Dispose idempotent: only the first call removes the observer.
            Interlocked.Exchange(ref _parent, null)?.Remove(observer);
            _observer = null;
        }
    }

    sealed class EmptyDisposable : IDisposable
    {
        public void Dispose()
        {
            // empty
        }
    }
}
