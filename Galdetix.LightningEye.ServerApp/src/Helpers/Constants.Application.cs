/*
 * Holds app-wide string constants, here the configuration file's name.
 */
namespace Galdetix.LightningEye.ServerApp.Helpers;

// ── Constants.Application.cs ──────────────────────────────────────────────────
public static class Constants
{
    public const string ConfigFileName = "config.json";
};
