namespace Galdetix.LightningEye.ServerApp.Configuration;

/// <summary>
/// Where the server is installed (section ServerSettings); its config.json is kept in that folder.
/// A relative path is taken from the app's own folder.
/// </summary>
public class ServerSettings
{
    public string ServerPath { get; set; } = string.Empty;
}
