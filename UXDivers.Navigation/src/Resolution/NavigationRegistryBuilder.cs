/*
 * Collects view and view-model registrations through fluent configuration builders and turns them
 * into an INavigationRegistry. Each Register call may add a transient service to the
 * IServiceCollection at once, but it only queues a builder; names, view-model links and outlet
 * assignments are read from the builders when Build runs. Build replays the queued builders in
 * registration order. Each builder feeds AddTarget and, if an outlet was chosen, AddOutletTarget,
 * and the collected list and dictionary then go to NavigationRegistry. Fluent calls must therefore
 * come before Build to take effect.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace UXDivers.Navigation.Resolution;

/// <summary>
/// Builds an <see cref="INavigationRegistry"/> by registering views and view models,
/// and configuring their associations and outlet targets.
/// </summary>
public class NavigationRegistryBuilder : INavigationRegistryBuilder
{
    /// <summary>
    /// Resolution entries in the order their builders ran; AddTarget keeps their names unique,
    /// ignoring case.
    /// </summary>
    private readonly List<INavigationResolutionInfo> _targets;
    /// <summary>
    /// Maps an outlet name to the entry shown in that outlet; keys use the default case-sensitive
    /// string comparer, and a later assignment replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, INavigationResolutionInfo> _outletTargets;
    private readonly IServiceCollection _services;

    /// <summary>
    /// Builders queued by the Register methods; their settings stay mutable until Build reads them.
    /// </summary>
    private readonly List<ConfigurationBuilder> _builders = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="NavigationRegistryBuilder"/> class.
    /// </summary>
    /// <param name="services"></param>
    public NavigationRegistryBuilder(IServiceCollection services)
    {
        _targets = [];
        _outletTargets = new Dictionary<string, INavigationResolutionInfo>();
        _services = services;
    }

    /// <summary>
    /// Creates a new instance of the <see cref="NavigationRegistryBuilder"/>.
    /// </summary>
    public static INavigationRegistryBuilder Create(IServiceCollection services) => new NavigationRegistryBuilder(services);

    /// <inheritdoc />
    public IViewConfigurationBuilder<TView> RegisterView<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TView>(
        string? name = null,
        bool registerInServiceCollection = true)
    {
        var viewType = typeof(TView);

        // TryAddTransient leaves the collection unchanged when the view type already has a
        // registration, so registering the same view twice does not duplicate the service.
        if (registerInServiceCollection) RegisterService(viewType);
        var configurationBuilder = new ViewConfigurationBuilder<TView>(this, viewType, name);
        _builders.Add(configurationBuilder);

        return configurationBuilder;
    }


    /// <inheritdoc />
    public IOutletConfigurationBuilder<TViewModel> RegisterViewModel<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TViewModel>(
        string? name = null,
        bool registerInServiceCollection = true)
    {
        var viewModelType = typeof(TViewModel);
        if (registerInServiceCollection) RegisterService(viewModelType);
        var configurationBuilder = new ViewModelConfigurationBuilder<TViewModel>(this, viewModelType, name);
        _builders.Add(configurationBuilder);

        return configurationBuilder;
    }


    /// <inheritdoc />
    public IOutletConfigurationBuilder<TViewModelInterface> RegisterViewModel<TViewModelInterface,[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TViewModelImplementation>(
        string? name = null,
        bool registerInServiceCollection = true)
        where TViewModelImplementation : class, TViewModelInterface
    {
        var viewModelType = typeof(TViewModelInterface);
        var viewModelImplType = typeof(TViewModelImplementation);
        
        if (registerInServiceCollection)
            RegisterService(viewModelType, viewModelImplType);
        
        // The entry records the interface type, not the implementation, so navigation resolves the
        // view model through the container mapping added above.
        var configurationBuilder = new ViewModelConfigurationBuilder<TViewModelInterface>(this, viewModelType, name);
        _builders.Add(configurationBuilder);

        return configurationBuilder;
    }

    public IOutletConfigurationBuilder<object> RegisterViewModel(
        Type viewModelInterfaceType,
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]
        Type viewModelImplementationType,
        string? name = null,
        bool registerInServiceCollection = true)
    {
        if (viewModelInterfaceType == null) throw new ArgumentNullException(nameof(viewModelInterfaceType));
        if (viewModelImplementationType == null) throw new ArgumentNullException(nameof(viewModelImplementationType));

        // IsAssignableFrom also accepts a base class, or the same type on both sides, not only
        // interfaces. The check runs before RegisterService, so a mismatched pair leaves the
        // service collection untouched.
        if (!viewModelInterfaceType.IsAssignableFrom(viewModelImplementationType))
        {
            throw new ArgumentException(
                $"Type '{viewModelImplementationType.FullName}' does not implement interface '{viewModelInterfaceType.FullName}'.",
                nameof(viewModelImplementationType));
        }

        if (registerInServiceCollection)
            RegisterService(viewModelInterfaceType, viewModelImplementationType);

        // Typed as object because the interface is known only at run time; the builder still
        // records viewModelInterfaceType as its target type.
        var configurationBuilder = new ViewModelConfigurationBuilder<object>(this, viewModelInterfaceType, name);
        _builders.Add(configurationBuilder);

        return configurationBuilder;
    }

    /// <summary>
    /// Builds the navigation registry with all registered targets and outlet targets.
    /// </summary>
    /// <returns>A configured <see cref="INavigationRegistry"/> instance.</returns>
    public INavigationRegistry Build()
    {
        // Each builder reads its settings now, so outlet and view-model choices made after
        // registration still count. A second Build call re-runs every builder, and AddTarget then
        // throws on the first name already present.
        _builders.ForEach(builder => builder.Build());
        return new NavigationRegistry(_targets, _outletTargets);
    }

    internal void AddTarget(INavigationResolutionInfo viewInfo)
    {
        if (viewInfo == null) throw new ArgumentNullException(nameof(viewInfo));

        // Check for duplicate view names
        var targetName = viewInfo.Name;
        // Duplicates are found by the registered Name, ignoring case. One type may be registered
        // under different names. Two names that differ only in case throw.
        if (_targets.Any(v => string.Equals(v.Name, targetName, StringComparison.OrdinalIgnoreCase)))
        {
            // For example, registering HomePage twice without a name gives both entries the
            // default name taken from its FullName, so the second builder's step throws here
            // during Build.
            throw new InvalidOperationException($"A view with the name '{targetName}' has already been registered.");
        }

        _targets.Add(viewInfo);
    }

    internal void AddOutletTarget(string outletName, INavigationResolutionInfo viewInfo)
    {
        if (string.IsNullOrWhiteSpace(outletName))
            throw new ArgumentException("Outlet name cannot be null or whitespace.", nameof(outletName));
        if (viewInfo == null)
            throw new ArgumentNullException(nameof(viewInfo));

        // Allow override or just set
        _outletTargets[outletName] = viewInfo;
    }

    internal void RegisterService([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]Type serviceType)
    {
        // Registered as transient, so each resolution creates a new instance; TryAdd skips the
        // call if serviceType is already registered in any lifetime.
        _services.TryAddTransient(serviceType);
    }

    internal void RegisterService(Type interfaceType, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] Type implementationType)
    {
        // The same TryAdd rule applies to interfaceType: a second implementation for the same
        // interface is ignored and the first mapping stays.
        _services.TryAddTransient(interfaceType, implementationType);
    }

    
    /// <summary>
    /// Builder for a view entry; it implements both the view and outlet builder interfaces and
    /// returns itself, so calls can be chained in any order before Build.
    /// </summary>
    private class ViewConfigurationBuilder<TView>(
        NavigationRegistryBuilder parentBuilder,
        Type viewType,
        string? name)
        : ConfigurationBuilder, IViewConfigurationBuilder<TView>, IOutletConfigurationBuilder<TView>
    {
        private readonly NavigationRegistryBuilder _parentBuilder = parentBuilder ?? throw new ArgumentNullException(nameof(parentBuilder));
        private readonly Type _viewType = viewType ?? throw new ArgumentNullException(nameof(viewType));
        private readonly string? _name = name;
        /// <summary>
        /// Null means the view has no associated view model; each WithViewModel call overwrites it,
        /// though earlier service registrations remain.
        /// </summary>
        private Type? _viewModelType;
        private string? _targetOutletName;


        public IViewConfigurationBuilder<TView> WithViewModel<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TViewModel>(
            bool registerInServiceCollection = true)
        {
            _viewModelType = typeof(TViewModel);
            if (registerInServiceCollection)
                _parentBuilder.RegisterService(typeof(TViewModel));
            return this;
        }

        public IViewConfigurationBuilder<TView> WithViewModel<TViewModelInterface,[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TViewModelImplementation>(
            bool registerInServiceCollection = true)
            where TViewModelImplementation : class, TViewModelInterface
        {
            _viewModelType = typeof(TViewModelInterface);

            if (registerInServiceCollection)
                _parentBuilder.RegisterService(typeof(TViewModelInterface), typeof(TViewModelImplementation));

            return this;
        }

        public IViewConfigurationBuilder<TView> WithViewModel(
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]
            Type viewModelType,
            bool registerInServiceCollection = true)
        {
            // Unlike the two-type overload, this one makes no check on what the type is; it is
            // only recorded and optionally registered as itself.
            _viewModelType = viewModelType ?? throw new ArgumentNullException(nameof(viewModelType));
            if (registerInServiceCollection)
                _parentBuilder.RegisterService(viewModelType);
            return this;
        }

        public IViewConfigurationBuilder<TView> WithViewModel(
            Type viewModelInterfaceType, 
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]
            Type viewModelImplementationType,
            bool registerInServiceCollection = true)
        {
            if (viewModelInterfaceType == null) throw new ArgumentNullException(nameof(viewModelInterfaceType));
            if (viewModelImplementationType == null) throw new ArgumentNullException(nameof(viewModelImplementationType));

            if (!viewModelInterfaceType.IsAssignableFrom(viewModelImplementationType))
            {
                throw new ArgumentException(
                    $"Type '{viewModelImplementationType.FullName}' does not implement interface '{viewModelInterfaceType.FullName}'.",
                    nameof(viewModelImplementationType));
            }

            _viewModelType = viewModelInterfaceType;

            if (registerInServiceCollection)
                _parentBuilder.RegisterService(viewModelInterfaceType, viewModelImplementationType);
            return this;
        }


        public IOutletConfigurationBuilder<TView> AsOutletTarget(string outletName)
        {
            if (string.IsNullOrWhiteSpace(outletName))
                throw new ArgumentException("Outlet name cannot be null or whitespace.", nameof(outletName));
            // Only one outlet per builder: a later call replaces the name. Validation happens
            // here, so Build only ever sees null or a non-blank name.
            _targetOutletName = outletName;
            return this;
        }

        // ConfigurationBuilder
        internal override void Build()
        {
            // The name falls back to the view type's FullName; for example, a view
            // MyApp.Views.HomePage registered without a name is stored as MyApp.Views.HomePage.
            var viewInfo = new ViewResolutionInfo(_name ?? _viewType.FullName!, _viewType, _viewModelType);
            // AddTarget runs first, so a duplicate name throws before the outlet mapping is
            // written.
            _parentBuilder.AddTarget(viewInfo);
            if (!string.IsNullOrEmpty(_targetOutletName))
            {
                _parentBuilder.AddOutletTarget(_targetOutletName, viewInfo);
            }
        }
    }

    /// <summary>
    /// Builder for an entry that holds only a view model; it stores a plain
    /// NavigationResolutionInfo with no separate view type.
    /// </summary>
    private class ViewModelConfigurationBuilder<TViewModel>(
        NavigationRegistryBuilder parentBuilder,
        Type viewModelType,
        string? name)
        : ConfigurationBuilder, IOutletConfigurationBuilder<TViewModel>
    {
        private readonly NavigationRegistryBuilder _parentBuilder = parentBuilder ?? throw new ArgumentNullException(nameof(parentBuilder));
        private readonly Type _viewModelType = viewModelType ?? throw new ArgumentNullException(nameof(viewModelType));
        private readonly string? _name = name;
        private string? _targetOutletName;

        public IOutletConfigurationBuilder<TViewModel> AsOutletTarget(string outletName)
        {
            if (string.IsNullOrWhiteSpace(outletName))
                throw new ArgumentException("Outlet name cannot be null or whitespace.", nameof(outletName));

            _targetOutletName = outletName;
            return this;
        }

        // ConfigurationBuilder
        internal override void Build()
        {
            // Uses the same naming fallback as views, taking the FullName of the registered view
            // model or interface type.
            var viewInfo = new NavigationResolutionInfo(_name ?? _viewModelType.FullName!, _viewModelType);
            _parentBuilder.AddTarget(viewInfo);

            if (!string.IsNullOrEmpty(_targetOutletName))
            {
                _parentBuilder.AddOutletTarget(_targetOutletName, viewInfo);
            }
        }
    }

    /// <summary>
    /// A common base lets _builders hold both generic builder kinds and call Build on each without
    /// knowing their type parameters.
    /// </summary>
    private abstract class ConfigurationBuilder
    {
        internal abstract void Build();
    }
}
