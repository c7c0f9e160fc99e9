using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Galdetix.LightningEye.ClientApp.Services;

/// <summary>
/// The server address of the session. A local server is the one discovery found; a remote one is
/// reached through the address the RemoteAccess:UrlTemplate setting gives for a serial number
/// ({0} is the serial number). A remembered address is kept in a file beside the user settings.
/// </summary>
public class ApiBaseUrlService : IApiBaseUrlService
{
    private const string MqttPath = "/mqtt";

    private static readonly string PersistedUrlFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Galdetix", "Lightning Eye", "Client", "server.json");

    private readonly string _remoteUrlTemplate;

    public ApiBaseUrlService(IConfiguration configuration)
    {
        _remoteUrlTemplate = configuration["RemoteAccess:UrlTemplate"] ?? "https://{0}";
        LoadPersistedUrl();
    }

    /// <summary>
    /// Null until a server is chosen.
    /// </summary>
    public string BaseUrl { get; private set; } = null!;

    /// <summary>
    /// The broker's WebSocket endpoint on the same host and port as the API.
    /// </summary>
    public string BaseMqttUrl { get; private set; } = null!;

    public bool IsRemote { get; private set; }
    public string LastSerialNumber { get; private set; } = null!;
    public bool ShowSerialOnNextLogin { get; private set; }

    public void SetBaseUrl(string baseUrl, bool isRemote = false)
    {
        var uri = new Uri(baseUrl.TrimEnd('/'));
        BaseUrl = uri.GetLeftPart(UriPartial.Authority);
        BaseMqttUrl = (uri.Scheme == Uri.UriSchemeHttps ? "wss://" : "ws://") + uri.Authority + MqttPath;
        IsRemote = isRemote;
    }

    public void SetBaseUrlFromSerial(string serialNumber)
    {
        LastSerialNumber = serialNumber.Trim();
        SetBaseUrl(string.Format(_remoteUrlTemplate, LastSerialNumber), isRemote: true);
    }

    /// <summary>
    /// The next login screen shows the form (with the last serial number) instead of signing in
    /// again by itself.
    /// </summary>
    public void PrepareForLogout()
    {
        ShowSerialOnNextLogin = true;
    }

    public void ClearUrl()
    {
        BaseUrl = null!;
        BaseMqttUrl = null!;
        IsRemote = false;
    }

    public void PersistUrl()
    {
        if (string.IsNullOrEmpty(BaseUrl))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(PersistedUrlFilePath)!);
        File.WriteAllText(PersistedUrlFilePath, JsonSerializer.Serialize(new PersistedUrl(BaseUrl, IsRemote, LastSerialNumber)));
    }

    public void ClearPersistedUrl()
    {
        if (File.Exists(PersistedUrlFilePath))
            File.Delete(PersistedUrlFilePath);
    }

    /// <summary>
    /// An unreadable file is treated as no remembered address.
    /// </summary>
    private void LoadPersistedUrl()
    {
        try
        {
            if (!File.Exists(PersistedUrlFilePath))
                return;

            var persisted = JsonSerializer.Deserialize<PersistedUrl>(File.ReadAllText(PersistedUrlFilePath));
            if (persisted?.BaseUrl is { Length: > 0 })
            {
                SetBaseUrl(persisted.BaseUrl, persisted.IsRemote);
                LastSerialNumber = persisted.SerialNumber!;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UriFormatException)
        {
        }
    }

    private sealed record PersistedUrl(string BaseUrl, bool IsRemote, string? SerialNumber);
}
