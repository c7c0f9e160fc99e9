/*
 * Settings for the server API, disabled by default, with HTTPS port 5001 and local tunnel port
 * 5000 unless configured otherwise, plus database, token key and MQTT settings. DatabaseConfig
 * holds a data path that starts empty and two database file names, auth.db and app.db by default.
 * TokenServiceConfig's lifetime defaults to zero minutes.
 */
namespace Galdetix.LightningEye.Shared.Models.Config;

public class ServerApiConfig
{
    public bool Enabled { get; set; } = false;
    public int HttpsPort { get; set; } = 5001;
    public int LocalTunnelPort { get; set; } = 5000;
    public DatabaseConfig Database { get; set; } = new();
    public TokenServiceKeyPaths TokenServiceKeyPaths { get; set; } = new();
    public MqttAuthConfig MqttAuth { get; set; } = new();
}

public class DatabaseConfig
{
    public string DataPath { get; set; } = "";
    public string AuthDb { get; set; } = "auth.db";
    public string AppDb { get; set; } = "app.db";
}

public class TokenServiceKeyPaths
{
    public string? PrivateKeyFilename { get; set; }
    public string? PublicKeyFilename { get; set; }
    public string? KeyPath { get; set; }
}

public class TokenServiceConfig
{
    public string? KeyId { get; set; }
    public string? Issuer { get; set; }
    public string? Audiences { get; set; }
    public int TokenLifetimeMinutes { get; set; }
}
