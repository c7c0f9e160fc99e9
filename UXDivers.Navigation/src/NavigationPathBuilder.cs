/*
 * Builds a NavigationPath fluently. Absolute or Relative picks the path kind. Each To, Modal, Back
 * or WithSegment call appends one segment to the single path created in the constructor and
 * returns the same builder, so calls chain. Build or the implicit conversion then hands out that
 * path.
 */
namespace UXDivers.Navigation;

public class NavigationPathBuilder
{
    /// <summary>
    /// Created once per builder; every chained call adds to this same instance.
    /// </summary>
    private readonly NavigationPath _path;

    private NavigationPathBuilder(bool isAbsolute)
    {
        _path = new NavigationPath(isAbsolute);
    }

    /// <summary>
    /// Lets a builder chain be passed where a NavigationPath is expected, e.g.
    /// NavigateAsync("main", NavigationPathBuilder.Absolute().To("Home")), without calling Build.
    /// </summary>
    public static implicit operator NavigationPath(NavigationPathBuilder builder) => builder.Build();

    public static NavigationPathBuilder Absolute() => new(true);

    public static NavigationPathBuilder Relative() => new(false);

    public NavigationPathBuilder To(string targetName, IDictionary<string, object?>? parameters = null)
    {
        _path.AddSegment(targetName, NavigationSegmentType.Normal, parameters);
        return this;
    }

    public NavigationPathBuilder To(string targetName, params (string key, object? value)[] parameters)
    {
        _path.AddSegment(targetName, NavigationSegmentType.Normal, parameters);
        return this;
    }
    
    /// <summary>
    /// The target name is the type's full name, e.g. To&lt;MyApp.HomeViewModel&gt;() adds
    /// "MyApp.HomeViewModel". NavigationRegistry.TryGetValueForKey also matches such a name against
    /// a view entry's view model full name.
    /// </summary>
    public NavigationPathBuilder To<T>(IDictionary<string, object?>? parameters = null)
    {
        _path.AddSegment(typeof(T).FullName!, NavigationSegmentType.Normal, parameters);
        return this;
    }

    public NavigationPathBuilder To<T>(params (string key, object? value)[] parameters)
    {
        _path.AddSegment(typeof(T).FullName!, NavigationSegmentType.Normal, parameters);
        return this;
    }

    public NavigationPathBuilder Modal(string targetName, IDictionary<string, object?>? parameters = null)
    {
        _path.AddSegment(targetName, NavigationSegmentType.Modal, parameters);
        return this;
    }

    public NavigationPathBuilder Modal(string targetName, params (string key, object? value)[] parameters)
    {
        _path.AddSegment(targetName, NavigationSegmentType.Modal, parameters);
        return this;
    }
    
    /// <summary>
    /// Names the target the same way as To&lt;T&gt;, but marks the segment Modal, which
    /// NavigationSegment.ToString renders with a modal: prefix.
    /// </summary>
    public NavigationPathBuilder Modal<T>(IDictionary<string, object?>? parameters = null)
    {
        _path.AddSegment(typeof(T).FullName!, NavigationSegmentType.Modal, parameters);
        return this;
    }

    public NavigationPathBuilder Modal<T>(params (string key, object? value)[] parameters)
    {
        _path.AddSegment(typeof(T).FullName!, NavigationSegmentType.Modal, parameters);
        return this;
    }
    
    public NavigationPathBuilder WithSegment(NavigationSegment segment)
    {
        _path.AddSegment(segment);
        return this;
    }   
    
    public NavigationPathBuilder Back(IDictionary<string, object?>? parameters = null)
    {
        // Back segments carry no target name, only optional parameters; NavigationSegment.ToString
        // renders one as .. followed by any parameters.
        var backSegment = new NavigationSegment(null, NavigationSegmentType.Back, parameters);
        _path.AddSegment(backSegment);
        return this;
    }
    
    public NavigationPathBuilder Back(params (string key, object? value)[] parameters)
    {
        var backSegment = new NavigationSegment(null, NavigationSegmentType.Back, parameters);
        _path.AddSegment(backSegment);
        return this;
    }
    
    /// <summary>
    /// Returns the builder's own path object rather than a copy; later chained calls keep adding to
    /// that same object.
    /// </summary>
    public NavigationPath Build()
    {
        return _path;
    }
}
