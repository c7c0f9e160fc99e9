/*
 * A content control that presents a target. SetupForTarget sets Content and DataContext, then
 * copies values from attached properties on the content onto the presenter, using the pairs from
 * GetMappings. It owns a behavior collection and holds an outlet whose changes reach subclasses
 * through OnOutletChanged. Explicit disposal clears the content, data context, outlet and
 * behaviors, while the finalizer runs only the unmanaged step.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using SafeArea;
using UXDivers.Navigation.Avalonia.Helpers.Extensions;
using UXDivers.Navigation.Behaviors;
using UXDivers.Navigation.Outlets;

namespace UXDivers.Navigation.Avalonia.Controls;

public abstract class TargetPresenterBase : ContentControl, ITargetPresenter
{
    public static readonly StyledProperty<SafeAreaEdgeInsets> ContentEdgeInsetsProperty =
        AvaloniaProperty.Register<TargetPresenterBase, SafeAreaEdgeInsets>(
            nameof(ContentEdgeInsets),
            new SafeAreaEdgeInsets(15),
            defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay
        );

    #region Fields

    /// <summary>
    /// Created in the constructor with this presenter as owner, and cleared in
    /// DisposeManagedResources.
    /// </summary>
    private readonly BehaviorCollection<ITargetPresenter> _behaviors;
    private IOutlet _outlet;
    private bool _disposedValue;

    #endregion

    #region Constructor

    public TargetPresenterBase()
    {
        _behaviors = new BehaviorCollection<ITargetPresenter>(this);
    }

    /// <summary>
    /// Dispose(false) skips DisposeManagedResources, so a finalized instance does not clear its
    /// content or behaviors.
    /// </summary>
    ~TargetPresenterBase()
    {
        Dispose(false);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the outlet for this presenter.
    /// </summary>
    public IOutlet Outlet
    {
        get => _outlet;
        set
        {
            // Interface == compares references, so reassigning the same instance does not call
            // OnOutletChanged.
            if (_outlet == value)
                return;

            var oldValue = _outlet;
            _outlet = value;
            OnOutletChanged(oldValue, value);
        }
    }

    public SafeAreaEdgeInsets ContentEdgeInsets
    {
        get => GetValue(ContentEdgeInsetsProperty);
        set => SetValue(ContentEdgeInsetsProperty, value);
    }

    public IBehaviorCollection<ITargetPresenter> Behaviors => _behaviors;

    #endregion

    #region ITargetPresenter

    public IObservable<object?> GetDataContextObservable() => this.GetObservable(DataContextProperty);

    public virtual void SetupForTarget(ITarget target, object? content, object? dataContext)
    {
        // Content and DataContext are set before the mapped values are copied, so the values come
        // from the new content; content that is not a Control passes null.
        Content = content;
        DataContext = dataContext;

        UpdateValuesFromContent(content as Control);
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag turns repeated calls into no-ops.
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
        Content = null;
        DataContext = null;
        // Going through the setter calls OnOutletChanged(old, null) when an outlet was set.
        Outlet = null!;
        _behaviors.Clear();
    }

    protected virtual void DisposeUnmanagedResources() { }

    #endregion

    #region Protected

    protected void ThrowIfDisposed()
    {
        if (_disposedValue)
        {
            throw new ObjectDisposedException(nameof(TargetPresenterBase));
        }
    }

    protected virtual void OnOutletChanged(IOutlet? oldOutlet, IOutlet? newOutlet) { }

    /// <summary>
    /// Each pair maps an attached property read from the content (key) to a property on this
    /// presenter (value); for example, ContentBackground on the content is paired with this
    /// control's Background.
    /// </summary>
    protected virtual IEnumerable<KeyValuePair<AvaloniaProperty, AvaloniaProperty>> GetMappings()
    {
        yield return new KeyValuePair<AvaloniaProperty, AvaloniaProperty>(
            TargetPresenter.ContentEdgeInsetsProperty,
            TargetPresenterBase.ContentEdgeInsetsProperty
        );

        yield return new KeyValuePair<AvaloniaProperty, AvaloniaProperty>(
            TargetPresenter.ContentBackgroundProperty,
            TemplatedControl.BackgroundProperty
        );
    }

    protected void UpdateValuesFromContent(Control? content)
    {
        this.BindValuesFromSource(GetMappings(), content);
    }

    #endregion
}
