/*
 * Holds the REST and MQTT base addresses, set directly or from a serial number, with persist and
 * clear operations.
 */
namespace Galdetix.LightningEye.ClientApp.Services;

public interface IApiBaseUrlService
{
    string BaseUrl { get; }
    string BaseMqttUrl { get; }
    bool IsRemote { get; }
    string LastSerialNumber { get; }
    bool ShowSerialOnNextLogin { get; }

    /// <summary>
    /// isRemote defaults to false when omitted.
    /// </summary>
    void SetBaseUrl(string baseUrl, bool isRemote = false);
    void SetBaseUrlFromSerial(string serialNumber);
    void PrepareForLogout();
    void ClearUrl();
    void PersistUrl();
    void ClearPersistedUrl();
}
