/*
 * Gives ObservableObject the same dispose-once pattern as DisposableObject, repeated here because
 * the class already derives from ObservableObject. Once the object is disposed, the GetValue and
 * SetValue helpers throw ObjectDisposedException, so property access on a disposed object fails
 * fast.
 */
using System;

namespace UXDivers.Navigation;

public abstract class DisposableObservableObject : ObservableObject, IDisposable
{
    private bool _disposedValue;

    ~DisposableObservableObject()
    {
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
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
            throw new ObjectDisposedException(nameof(DisposableObservableObject));
        }
    }

    protected override T GetValue<T>(T field)
    {
        // Fails before reading, so a disposed object's properties cannot be read through this
        // helper.
        ThrowIfDisposed();
        return base.GetValue(field);
    }

    protected override bool SetValue<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        // Checked before comparing, so even setting an equal value throws after disposal.
        ThrowIfDisposed();
        return base.SetValue(ref field, value, propertyName);
    }
}
