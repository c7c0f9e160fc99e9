/*
 * A node in a tree of navigation targets, bound to one outlet and one journal entry. Its presenter
 * is created on first request through the factory, which also returns an initialization task that
 * callers can await. The outlet and parent are held weakly, so the target does not keep them
 * alive. One lock guards all mutable state, and disposal cancels any pending initialization and
 * disposes the presenter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using UXDivers.Navigation.Journal;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Outlets;

public class Target : DisposableObject, ITarget
{
    private readonly TargetCollection _children = new();
    
    private readonly WeakReference<IOutlet> _outlet;
    private readonly ITargetPresenterFactory _factory;
    private readonly INavigationJournalEntry _entry;

    /// <summary>
    /// Starts empty; only AddChild and RemoveChild set it.
    /// </summary>
    private readonly WeakReference<ITarget?> _parent;
    private ITargetPresenter? _targetPresenter;
    private Task<bool>? _initializationTask;
    private CancellationTokenSource? _initializationCts;
    private readonly object _lock = new();

    public Target(IOutlet outlet, ITargetPresenterFactory factory, INavigationJournalEntry entry)
    {
        _parent = new WeakReference<ITarget?>(null);
        _outlet = new WeakReference<IOutlet>(outlet);
        _factory = factory;
        _entry = entry;
    }

    public bool HasPresenter
    {
        get
        {
            lock (_lock)
            {
                return _targetPresenter != null;
            }
        }
    }

    public bool IsInitialized
    {
        get
        {
            lock (_lock)
            {
                // False before a presenter exists and while initialization is still running. A
                // faulted or canceled task also counts as completed.
                return _initializationTask?.IsCompleted ?? false;
            }
        }
    }

    public ITargetCollection Children => _children;

    public ITarget? Parent
    {
        get
        {
            lock (_lock)
            {
                _parent.TryGetTarget(out var parent);
                return parent;
            }
        }
        private set
        {
            lock (_lock)
            {
                _parent.SetTarget(value);
            }
        }
    }

    public ITargetPresenter GetTargetPresenter()
    {
        ThrowIfDisposed();

        lock (_lock)
        {
            // Checked on every call, even when a presenter is already cached, so once the outlet
            // has been collected this always throws.
            if (!_outlet.TryGetTarget(out var outlet))
                throw new InvalidOperationException("Outlet is no longer available.");

            // Creation happens inside the lock, so concurrent callers share one presenter. A
            // failed creation leaves the field null, and the next call tries again.
            if (_targetPresenter == null)
            {
                // A new token source is made for each attempt. Dispose cancels it to stop an
                // initialization that is still running.
                _initializationCts = new CancellationTokenSource();
                var creationResult = _factory.Create(this, outlet, _entry, _initializationCts.Token);
                if (creationResult.Succeeded)
                {
                    _targetPresenter = creationResult.TargetPresenter;
                    _initializationTask = creationResult.InitializeTask;
                }
                else
                {
                    throw new InvalidOperationException(
                        "Failed to create target presenter.",
                        creationResult.Exception);
                }
            }

            return _targetPresenter;
        }
    }

    public bool TryGetTargetPresenter(out ITargetPresenter? targetPresenter)
    {
        ThrowIfDisposed();

        lock (_lock)
        {
            targetPresenter = _targetPresenter;
            return targetPresenter != null;
        }
    }

    public Task<bool> WaitForInitializationAsync()
    {
        ThrowIfDisposed();

        lock (_lock)
        {
            // With no presenter yet there is nothing to wait for, so this returns an already
            // completed true.
            return _initializationTask ?? Task.FromResult(true);
        }
    }

    public void AddChild(Target target)
    {
        ThrowIfDisposed();

        lock (_lock)
        {
            // The child's setter takes the child's own lock while this target's lock is held.
            target.Parent = this;
            _children.Add(target);
        }
    }

    public void RemoveChild(Target target)
    {
        ThrowIfDisposed();

        lock (_lock)
        {
            target.Parent = null;
            _children.Remove(target);
        }
    }

    protected override void DisposeManagedResources()
    {
        // Cancellation comes before disposal of the token source and presenter, so a running
        // initialization is signaled first.
        _initializationCts?.Cancel();
        _initializationCts?.Dispose();
        _targetPresenter?.Dispose();
        base.DisposeManagedResources();
    }

    private class TargetCollection : ObservableCollection<ITarget>, ITargetCollection
    {
    }
}
