/*
 * Forwards Publish, Error and Complete to the base class's matching PublishNext, PublishError and
 * PublishCompleted calls.
 */
using System;

namespace UXDivers.Navigation.Observables;

internal class Subject<T> : ObservableBase<T>
{
    public void Publish(T value)
    {
        PublishNext(value);
    }
    public void Error(Exception error)
    {
        PublishError(error);
    }
    public void Complete()
    {
        PublishCompleted();
    }
}
