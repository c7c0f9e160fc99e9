using CommunityToolkit.Mvvm.ComponentModel;

namespace Galdetix.LightningEye.ClientApp.Models;

/// <summary>
/// Settings related to sounds played by the UI.
/// Aka Alerts, Strikes, Status
/// </summary>
public partial class SystemSound : ObservableObject
{
    /// <summary>
    /// The generated Sound, Volume and IsActive properties raise change notifications for bindings.
    /// A new sound starts active at volume 5.
    /// </summary>
    [ObservableProperty]
    private string _sound = string.Empty;

    [ObservableProperty]
    private double _volume = 5;

    [ObservableProperty]
    private bool _isActive = true;
}
