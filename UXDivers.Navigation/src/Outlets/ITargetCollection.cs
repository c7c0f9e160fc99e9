/*
 * Exposes a sequence of targets that raises change notifications and can report an element's
 * position.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
namespace UXDivers.Navigation.Outlets;
public interface ITargetCollection : IEnumerable<ITarget>, INotifyCollectionChanged
{
    int IndexOf(ITarget viewPresenter);
}
