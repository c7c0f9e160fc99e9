/*
 * A user control holding a bindable, styleable LicenseStatus that reads Unknown until set, with
 * its layout loaded from the paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Galdetix.LightningEye.ServerApp.Helpers;

namespace Galdetix.LightningEye.ServerApp.Controls;

public partial class LicenseBanner : UserControl
{
    public static readonly StyledProperty<LicenseStatus> LicenseStatusProperty =
        AvaloniaProperty.Register<LicenseBanner, LicenseStatus>(nameof(LicenseStatus), LicenseStatus.Unknown);

    public LicenseStatus LicenseStatus
    {
        get => GetValue(LicenseStatusProperty);
        // Writing through the styled property lets bindings and styles that observe LicenseStatus
        // see the change.
        set => SetValue(LicenseStatusProperty, value);
    }

    public LicenseBanner()
    {
        InitializeComponent();
    }
}
