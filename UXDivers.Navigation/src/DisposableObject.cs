/*
 * Dispose and the finalizer both go through Dispose(bool). Its base version runs managed cleanup
 * only on explicit disposal, then unmanaged cleanup, and then sets a flag so that repeat calls do
 * nothing and ThrowIfDisposed throws.
 */
using System;

namespace UXDivers.Navigation;

public abstract class DisposableObject : IDisposable
{
    private bool _disposedValue;

    ~DisposableObject()
    {
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // After explicit disposal the finalizer has nothing left to do.
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                DisposeManagedResources();
            }

            DisposeUnmanagedResources();

            _disposedValue = true;
        }
    }

    protected virtual void DisposeManagedResources()
    {
    }

    protected virtual void DisposeUnmanagedResources()
    {
    }

    protected void ThrowIfDisposed()
    {
        if (_disposedValue)
        {
            throw new ObjectDisposedException(nameof(DisposableObject));
        }
    }
}
