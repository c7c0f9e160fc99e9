/*
 * Shows an alert level as a tag whose icon, label and theme colours follow the AlertLevel styled
 * property. The three named child parts are looked up when the control joins the visual tree, and
 * again on load if any was still missing. Changes to AlertLevel, changes to the control's actual
 * theme variant, and those lookups each call UpdateTag. UpdateTag picks resource keys, an icon
 * path and text for the level, then reads brushes for the current theme variant from the
 * application resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.SharedUI.Controls;

public partial class AlertLevelTag : UserControl
{
    /// <summary>
    /// Changes to this property reach UpdateTag through the class handler registered in the static
    /// constructor.
    /// </summary>
    public static readonly StyledProperty<AlertLevel> AlertLevelProperty =
        AvaloniaProperty.Register<AlertLevelTag, AlertLevel>(nameof(AlertLevel));

    /// <summary>
    /// These parts stay null until found by name, and UpdateTag does nothing while any of them is
    /// null.
    /// </summary>
    private Border? _tagBorder;
    private ColoredSvg? _tagIcon;
    private TextBlock? _tagText;

    public AlertLevel AlertLevel
    {
        get => GetValue(AlertLevelProperty);
        set => SetValue(AlertLevelProperty, value);
    }

    public AlertLevelTag()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
        // A theme switch must re-read the brushes, because each colour resource is looked up for
        // one theme variant.
        ActualThemeVariantChanged += OnThemeVariantChanged;
    }

    static AlertLevelTag()
    {
        // Runs for every instance. If the value changes before the child parts are found,
        // UpdateTag returns early, and the attach or load lookup applies the level later.
        AlertLevelProperty.Changed.AddClassHandler<AlertLevelTag>((x, _) => x.UpdateTag());
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _tagBorder = this.FindControl<Border>("TagBorder");
        _tagIcon = this.FindControl<ColoredSvg>("TagIcon");
        _tagText = this.FindControl<TextBlock>("TagText");
        UpdateTag();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Look the controls up again if they were not found when attached to the visual tree
        if (_tagBorder is null || _tagIcon is null || _tagText is null)
        {
            _tagBorder = this.FindControl<Border>("TagBorder");
            _tagIcon = this.FindControl<ColoredSvg>("TagIcon");
            _tagText = this.FindControl<TextBlock>("TagText");
            UpdateTag();
        }
    }

    private void OnThemeVariantChanged(object? sender, EventArgs e)
    {
        UpdateTag();
    }

    private void UpdateTag()
    {
        if (_tagBorder is null || _tagIcon is null || _tagText is null)
        {
            return;
        }

        string bgResourceKey;
        string borderResourceKey;
        string fgResourceKey;
        string iconPath;
        string text;

        switch (AlertLevel)
        {
            case AlertLevel.Alert:
                bgResourceKey = "TagAlertBg";
                borderResourceKey = "TagAlertBorder";
                fgResourceKey = "TagAlertFg";
                iconPath = "avares://SharedUI/Assets/Icons/Alert.svg";
                text = "Alert";
                break;
            case AlertLevel.Warning:
                bgResourceKey = "TagWarningBg";
                borderResourceKey = "TagWarningBorder";
                fgResourceKey = "TagWarningFg";
                iconPath = "avares://SharedUI/Assets/Icons/Warning.svg";
                text = "Warning";
                break;
            case AlertLevel.Caution:
                bgResourceKey = "TagCautionBg";
                borderResourceKey = "TagCautionBorder";
                fgResourceKey = "TagCautionFg";
                iconPath = "avares://SharedUI/Assets/Icons/Caution.svg";
                text = "Caution";
                break;
            case AlertLevel.Clear:
            // Clear and any value not named above fall back to the Clear look.
            default:
                bgResourceKey = "TagClearBg";
                borderResourceKey = "TagClearBorder";
                fgResourceKey = "TagClearFg";
                iconPath = "avares://SharedUI/Assets/Icons/Clear.svg";
                text = "Clear";
                break;
        }

        _tagIcon.Path = iconPath;
        _tagText.Text = text;

        // Set colors from theme resources
        if (Application.Current?.Resources.TryGetResource(bgResourceKey, ActualThemeVariant, out object? bgResource) ==
            true)
        {
            // Lookups use only the application-level resources for this control's theme, so when a
            // key is missing the previous brush stays in place.
            _tagBorder.Background = bgResource as IBrush;
        }

        if (Application.Current?.Resources.TryGetResource(borderResourceKey, ActualThemeVariant,
                out object? borderResource) == true)
        {
            _tagBorder.BorderBrush = borderResource as IBrush;
        }

        if (Application.Current?.Resources.TryGetResource(fgResourceKey, ActualThemeVariant, out object? fgResource) == true)
        {
            IBrush? fgBrush = fgResource as IBrush;
            // The icon accepts only a SolidColorBrush, so any other brush type leaves the icon
            // fill null while the text still uses that brush.
            _tagIcon.Fill = fgBrush as SolidColorBrush;
            _tagText.Foreground = fgBrush;
        }
    }
}
