/*
 * Publishes which range item the pointer is over and which holds keyboard focus by writing the
 * item's own RangeIndex into two two-way properties. The constructor subscribes to Avalonia's
 * pointer-over and focus-within observables. Each change writes RangeIndex when the flag is true
 * and null when it is false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using UXDivers.Navigation.Observables;

namespace Galdetix.LightningEye.ClientApp.Controls;

public class RangeItemControl : ContentControl
{
    public int RangeIndex { get => GetValue(RangeIndexProperty); set => SetValue(RangeIndexProperty, value); }
    public int? FocusedRangeIndex { get => GetValue(FocusedRangeIndexProperty); set => SetValue(FocusedRangeIndexProperty, value); }
    public int? PointeredRangeIndex { get => GetValue(PointeredRangeIndexProperty); set => SetValue(PointeredRangeIndexProperty, value); }

    public static readonly StyledProperty<int> RangeIndexProperty = AvaloniaProperty.Register<RangeItemControl, int>(nameof(RangeIndex), 0);
    /// <summary>
    /// Two-way by default, so the index written here flows back to whatever source the property is
    /// bound to.
    /// </summary>
    public static readonly StyledProperty<int?> FocusedRangeIndexProperty = AvaloniaProperty.Register<RangeItemControl, int?>(nameof(FocusedRangeIndex), default, false, Avalonia.Data.BindingMode.TwoWay);
    public static readonly StyledProperty<int?> PointeredRangeIndexProperty = AvaloniaProperty.Register<RangeItemControl, int?>(nameof(PointeredRangeIndex), default, false, Avalonia.Data.BindingMode.TwoWay);

    public RangeItemControl()
    {
        this.GetObservable(IsPointerOverProperty).Subscribe(OnIsPointerOverChanged);
        this.GetObservable(IsKeyboardFocusWithinProperty).Subscribe(OnIsKeyboardFocusWithinChanged);
    }

    private void OnIsPointerOverChanged(bool isPointerOver)
    {
        // SetCurrentValue keeps an existing binding instead of replacing it with a local value.
        // For example, entering item 3 writes 3, and leaving it writes null.
        SetCurrentValue(PointeredRangeIndexProperty, isPointerOver ? RangeIndex : (int?)null);
    }

    private void OnIsKeyboardFocusWithinChanged(bool isKeyboardFocusWithin)
    {
        SetCurrentValue(FocusedRangeIndexProperty, isKeyboardFocusWithin ? RangeIndex : (int?)null);
    }
}
