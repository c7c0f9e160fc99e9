/*
 * Holds fixed names the server looks up: configuration section keys, a rate-limit policy name,
 * Windows Credential Manager targets and usernames for the auth and app databases, and MQTT client
 * settings for the server and serial bridges.
 */
using Galdetix.LightningEye.Shared.Models.Config;

namespace Galdetix.LightningEye.Server;

public static class Constants
{
    /// <summary>
    /// Policy names match by exact string, so registering this policy and applying it must both use
    /// this constant.
    /// </summary>
    public const string LoginRateLimitPolicy = "login";
    
    // Configuration sections
    public static readonly string DiscoveryConfigKey = "Discovery";

    public static readonly string KestrelConfigKey = "Kestrel";

    public static readonly string SerialBridgeKey = "SerialBridge";
    
    /// <summary>
    /// The colon is the configuration path separator, so this key reads DataPath inside the Paths
    /// section.
    /// </summary>
    public static readonly string DataPathKey = "Paths:DataPath";
    
    public static readonly string ServerApiKey = "ServerApi";
    
    public static readonly string BrokerMqttKey = "BrokerMqtt";

    public static readonly string TokenServiceKeyPathsKey = "TokenServiceKeyPaths";
    
    public static readonly string TokenServiceKey = "TokenService";

    public static readonly string JwtSigningKey = "JwtSigning";
    
    public static readonly string MtlsKey = "Mtls";

    public static readonly string HttpsKey = "Https";

    public static readonly string AuthDbKey = "AuthDb";

    public static readonly string AppDbKey = "AppDb";
    
    // Credential Manager target for the internal MQTT client
    public static readonly MqttAuthConfig ServerMqttAuthConfig = new()
    {
        Target = "lightning-eye:mqtt:server-api-target",
        ClientId = "server-api",
        Username = "server-api",
        BrokerAddress = "localhost",
        BrokerPort = 8443,
    };

    /// <summary>
    /// A single serial bridge client entry, using the same local broker host and port as the server
    /// client.
    /// </summary>
    public static readonly MqttAuthConfig[] SerialBridgesMqttAuthConfig =
    [
        new()
        {
            Target = "lightning-eye:mqtt:serial-bridge-target",
            ClientId = "serial-bridge",
            Username = "serial-bridge",
            BrokerAddress = "localhost",
            BrokerPort = 8443,
        }
    ];

    /// <summary>
    /// The target and username constants pair up per database to name one stored credential.
    /// </summary>
    public static readonly string AuthDbCredentialTarget = "lightning-eye:data:auth-db-target";
    
    public static readonly string AppDbCredentialTarget = "lightning-eye:data:app-db-target";
    
    public static readonly string AuthDbCredentialUsername = "auth-db-username";
    
    public static readonly string AppDbCredentialUsername = "app-db-username";
}
