using System.ComponentModel.DataAnnotations;

namespace Galdetix.LightningEye.ClientApp.Enums;

/// <summary>
/// Reports why a connect attempt ended. Each Display name is a localisation key, so renaming one
/// key means renaming its resource entry as well.
/// </summary>
public enum MqttConnectionResult
{
    // Successful connection.
    [Display(Name = "mqtt_connection_result_success")]
    Success,

    // No token available.
    [Display(Name = "mqtt_connection_result_no_token")]
    NoToken,

    // No URL configured.
    [Display(Name = "mqtt_connection_result_no_url")]
    NoUrl,

    // Connection failed.
    [Display(Name = "mqtt_connection_result_connection_failed")]
    ConnectionFailed,

    // Not authorized to connect.
    [Display(Name = "mqtt_connection_result_not_authorized")]
    NotAuthorized,

    // Connection timeout.
    [Display(Name = "mqtt_connection_result_connection_timeout")]
    ConnectionTimeout,

    // Timeout waiting for discovery.
    [Display(Name = "mqtt_connection_result_discovery_timeout")]
    DiscoveryTimeout,

    // Timeout getting the sensor configuration.
    [Display(Name = "mqtt_connection_result_config_timeout")]
    ConfigTimeout,

    // Untrusted server certificate.
    [Display(Name = "mqtt_connection_result_certificate_error")]
    CertificateError,

    // Unknown error.
    [Display(Name = "mqtt_connection_result_unknow")]
    UnknownError
}
