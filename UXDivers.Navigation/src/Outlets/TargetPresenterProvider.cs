/*
 * Picks a target presenter for a piece of content by matching its runtime type against registered
 * entries in registration order. The first entry whose type equals the content's type or is a base
 * class or interface of it, and whose validation accepts the outlet and journal entry, creates the
 * presenter from the service provider. If none does, an exception is thrown.
 */
using UXDivers.Navigation.Journal;

namespace UXDivers.Navigation.Outlets;

internal class TargetPresenterProvider : ITargetPresenterProvider
{
    private readonly IServiceProvider _serviceProvider;
    private readonly List<TargetPresenterProviderEntry> _entries = new();

    public TargetPresenterProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Later registrations don't override earlier ones: an earlier matching entry wins, so a
    /// general type registered first shadows a more specific one registered after it.
    /// </summary>
    public void RegisterValue(Type key, Func<IServiceProvider, ITargetPresenter> targetFactory,
        Func<TargetPresenterValidationContext, bool>? validation = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(targetFactory);

        var e = new TargetPresenterProviderEntry(key, targetFactory, validation);
        _entries.Add(e);
    }

    public ITargetPresenter ProvideForContent(object content, IOutlet outlet, INavigationJournalEntry journalEntry)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(outlet);
        ArgumentNullException.ThrowIfNull(journalEntry);

        var contentType = content.GetType();

        foreach (var entry in _entries)
        {
            // IsAssignableFrom already covers equality; for example, an entry registered for
            // object matches any content.
            if (entry.Type == contentType || entry.Type.IsAssignableFrom(contentType))
            {
                var context = new TargetPresenterValidationContext(outlet, journalEntry);
                // A failed validation moves on to the next matching entry rather than failing the
                // lookup.
                if (entry.Validation(context))
                    return entry.Factory(_serviceProvider);
            }
        }

        throw new InvalidOperationException(
            $"No target host registered for content type '{contentType}' or any of its interfaces/base classes that passes validation.");
    }

    private class TargetPresenterProviderEntry
    {
        public TargetPresenterProviderEntry(
            Type type,
            Func<IServiceProvider, ITargetPresenter> factory,
            Func<TargetPresenterValidationContext, bool>? validation = null)
        {
            Type = type;
            Factory = factory ?? throw new ArgumentNullException(nameof(factory));
            Validation = validation ?? (_ => true); // Default validation always passes
        }

        public Type Type { get; }

        public Func<IServiceProvider, ITargetPresenter> Factory { get; }
        public Func<TargetPresenterValidationContext, bool> Validation { get; }
    }
}

public record TargetPresenterValidationContext(
    IOutlet Outlet,
    INavigationJournalEntry JournalEntry);
