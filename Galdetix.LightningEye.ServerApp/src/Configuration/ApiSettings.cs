namespace Galdetix.LightningEye.ServerApp.Configuration;

/// <summary>
/// Address and request timeout of an API the app calls (sections IpcApiSettings and TunnelApiSettings).
/// </summary>
public class ApiSettings
{
    public string BaseUrl { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 30;
}
