/*
 * Defines a user control whose only behaviour is building its visual tree from the paired markup
 * when it is constructed; it keeps no state of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using CommunityToolkit.Mvvm.Messaging;
using Refit;
using Galdetix.LightningEye.Shared.Models.Sensor;
using System.ComponentModel.DataAnnotations;
using System.Net.NetworkInformation;

namespace Galdetix.LightningEye.ClientApp.Views;

public partial class RangeSettingsView : UserControl
{
    public RangeSettingsView()
    {
        // This must run before anything in the constructor uses named child controls, because they
        // exist only after this call.
        InitializeComponent();
    }
}
