/*
 * EntryMetadata links a journal entry to its Target and an entry type, and forms a tree through an
 * optional Root. Added and Removed register or unregister the entry with its root, which mirrors
 * each change onto its own Target's children. Setting IsActive marks IsCurrent on the topmost root
 * of the chain rather than on the entry itself. Disposing an entry disposes its children first,
 * then its Target.
 */
using UXDivers.Navigation.Journal;

namespace UXDivers.Navigation.Outlets;

public class EntryMetadata : DisposableObservableObject
{
    public EntryMetadata(EntryType type, INavigationJournalEntry navigationJournalEntry, EntryMetadata? rootMetadata, Target target)
    {
        Type = type;
        NavigationJournalEntry = navigationJournalEntry;
        Root = rootMetadata;
        Target = target;
    }
    
    public Target Target { get; }   
    
    public EntryType Type { get; }

    public INavigationJournalEntry NavigationJournalEntry { get; }
    public EntryMetadata? Root { get; }
    
    public IReadOnlyList<EntryMetadata> Children
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy made under the lock, so callers can enumerate it while children
                // are added or removed.
                return _children.ToList();
            }
        }
    }

    public bool IsActive
    {
        get => GetValue(_isActive);
        set
        {
            // SetCurrent runs only when the value actually changes, so the root's IsCurrent
            // follows whichever descendant changed last.
            if (SetValue(ref _isActive, value))
            {
                SetCurrent(value);
            }
        }
    }

    public bool IsCurrent
    {
        get => GetValue(_isCurrent);
        private set => SetValue(ref _isCurrent, value);
    }

    public enum EntryType
    {
        Default,
        Modal
    }

    public void Added()
    {
        ThrowIfDisposed();
        Root?.AddChild(this);
    }
    
    public void Removed()
    {
        ThrowIfDisposed();
        Root?.RemoveChild(this);
    }

    #region Private members

    private bool _isActive;
    private bool _isCurrent;
    private readonly List<EntryMetadata> _children = new();
    private readonly object _lock = new();

    protected override void DisposeManagedResources()
    {
        lock (_lock)
        {
            foreach (EntryMetadata child in _children.ToList())
            {
                child.Dispose();
            }
            _children.Clear();
        }

        Target?.Dispose();
    }
    #endregion
    
    private void AddChild(EntryMetadata entryMetadata)
    {
        ThrowIfDisposed();
        
        // Only entries that name this instance as their Root may be tracked here.
        if (entryMetadata.Root != this)
        {
            throw new InvalidOperationException("The entry metadata being added does not have this instance as its root.");
        }
        
        lock (_lock)
        {
            _children.Add(entryMetadata);
            Target.AddChild(entryMetadata.Target);
        }
    }
    
    private void RemoveChild(EntryMetadata entryMetadata)
    {
        ThrowIfDisposed();
        
        if (entryMetadata.Root != this)
        {
            throw new InvalidOperationException("The entry metadata being removed does not have this instance as its root.");
        }
        
        lock (_lock)
        {
            // The Target is updated only if the entry was really in the list, so a repeated
            // Removed call leaves the Target alone.
            if (_children.Remove(entryMetadata))
            {
                Target.RemoveChild(entryMetadata.Target);
            }
        }
    }

    private void SetCurrent(bool value)
    {
        // Walks up the Root chain: for C with root B and B with root A, setting C.IsActive sets
        // only A.IsCurrent.
        if (Root is null)
        {
            IsCurrent = value;
        }
        else
        {
            Root.SetCurrent(value);
        }
    }
}
