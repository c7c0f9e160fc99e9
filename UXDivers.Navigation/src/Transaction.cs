
namespace UXDivers.Navigation;

/// <summary>
/// Represents a transaction that allows executing actions with support for rollback.
/// </summary>
internal class Transaction : DisposableObject
{
    /// <summary>
    /// Indicates whether the transaction has been committed.
    /// </summary>
    private bool _commited = false;
    
    /// <summary>
    /// Lock object to ensure thread-safety when accessing the transaction items.
    /// </summary>
    private readonly object _lock = new();
    
    
    /// <summary>
    /// List of rollback operations to be executed if needed.
    /// </summary>
    private readonly List<Operation> _rollbackOperations = [];
    
    /// <summary>
    /// List of disposables to be disposed when the transaction is commited.
    /// </summary>
    private readonly List<IDisposable> _pendingDisposables = [];
    
    /// <summary>
    /// Creates a new transaction object.
    /// </summary>
    public static Transaction Begin() => new();

    /// <summary> 
    /// Executes a synchronous action and registers a rollback operation. 
    /// </summary> 
    /// <param name="action">The main action to execute.</param>
    /// <param name="rollbackAction">The rollback action to execute if needed.</param> 
    public void Do(Action action, Action? rollbackAction)
    {
        // The action runs before its rollback is recorded, so if the action throws, its own
        // rollback is never registered.
        ThrowIfDisposed();
        
        action.Invoke();
        if (rollbackAction is not null)
        {
            lock (_lock) _rollbackOperations.Add(new SyncOperation(rollbackAction));
        }
    }

    /// <summary> Executes an asynchronous action and registers a rollback operation. </summary>
    public async Task DoAsync(Func<Task> action, Func<Task>? rollbackAction)
    {
        ThrowIfDisposed();
        
        // The rollback is recorded only after the awaited action completes successfully.
        await action();
        if (rollbackAction is not null)
        {
            lock (_lock) _rollbackOperations.Add(new AsyncOperation(rollbackAction));
        }
    }

    public void AddRollback(Action rollbackAction)
    {
        ThrowIfDisposed();
        
        if (rollbackAction is not null)
        {
            lock (_lock) _rollbackOperations.Add(new SyncOperation(rollbackAction));
        }
    }
    
    public void AddDisposableOnCommit(IDisposable disposable)
    {
        ThrowIfDisposed();
        
        if (disposable is not null)
        {
            lock (_lock) _pendingDisposables.Add(disposable);
        }
    }
    
    public void Commit()
    {
        ThrowIfDisposed();
        
        lock (_lock)
        {
            // After commit, later Rollback calls and disposal undo nothing.
            _commited = true;
            _rollbackOperations.Clear();

            // Disposables are released only on commit; on rollback they are dropped without being
            // disposed.
            foreach (var operation in _pendingDisposables)
            {
                operation?.Dispose();
            }
            _pendingDisposables.Clear();
        }
        
    }

    public void Rollback()
    {
        ThrowIfDisposed();
        
        lock (_lock)
        {
            if (_commited)
                return;

            // Rollbacks run in reverse registration order, so a step is undone only after the later
            // steps that rest on it; a throwing rollback stops the rest.
            foreach (var operation in Enumerable.Reverse(_rollbackOperations))
            {
                operation.Execute();
            }

            _rollbackOperations.Clear();
            _pendingDisposables.Clear();
        }
    }

    /// <summary>
    /// Disposing an uncommitted transaction rolls it back, so a using block that never reaches
    /// Commit undoes its steps.
    /// </summary>
    protected override void DisposeManagedResources()
    {
        Rollback();
        base.DisposeManagedResources();
    }

    private abstract class Operation
    {
        public abstract void Execute();
    }

    private class SyncOperation : Operation
    {
        private readonly Action _action;

        public SyncOperation(Action action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public override void Execute() => _action();
    }

    private class AsyncOperation : Operation
    {
        private readonly Func<Task> _action;

        public AsyncOperation(Func<Task> action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        /// <summary>
        /// Blocks on the async rollback so that Rollback can stay synchronous; it runs inside the
        /// lock.
        /// </summary>
        public override void Execute() => _action().GetAwaiter().GetResult();
    }
}
