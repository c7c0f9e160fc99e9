namespace UXDivers.Navigation.Resolution;

/// <summary>
/// Resolves target information from a <see cref="Uri"/> using a <see cref="INavigationRegistry"/>.
/// </summary>
public class OutletTargetResolver(INavigationRegistry navigationRegistry) : IOutletTargetResolver
{
    private readonly INavigationRegistry _navigationRegistry = navigationRegistry ?? throw new ArgumentNullException(nameof(navigationRegistry));

    /// <summary>
    /// Resolves the target information from a navigation URI.
    /// </summary>
    public INavigationResolutionInfo ResolveTarget(Uri uri)
    {
        if (uri == null) throw new ArgumentNullException(nameof(uri));

        // path can contain view name in the last segment
        var targetName = ExtractTargetNameFromUri(uri);
        
        // Lookup uses only the extracted name, so the scheme, host and earlier path segments have
        // no effect on which target is chosen.
        if (!_navigationRegistry.TryGetValueForKey(targetName, out var viewInfo))
        {
            throw new InvalidOperationException($"No view registered with name '{targetName}'. URI: {uri}");
        }

        return viewInfo;
    }

    private static string ExtractTargetNameFromUri(Uri uri)
    {
        var lastSegment = uri.IsAbsoluteUri ? uri.Segments.LastOrDefault() : null;
        // Remove trailing slash if present
        return lastSegment?.TrimEnd('/') ?? uri.OriginalString.TrimStart('/');
    }
}
