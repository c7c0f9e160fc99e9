using System.IO;
using System.Reflection;

namespace Galdetix.LightningEye.ServerApp.Helpers;

/// <summary>
/// Holds the Remote Access terms version and text shown on activation.
/// </summary>
public static class RemoteAccessTerms
{
    /// <summary>
    /// The version of the Remote Access terms shown in the activation dialog. It must match
    /// the version TunnelAPI expects in an activation - bump both together whenever the wording
    /// changes. It is checked by the server, not merely recorded.
    /// </summary>
    public const string CurrentVersion = "1.0";

    /// <summary>The Remote Access terms text, embedded in the build from RemoteAccessTerms.txt.</summary>
    public static string LoadText()
    {
        var assembly = typeof(RemoteAccessTerms).Assembly;

        // The resource name must match the embedded resource's logical name, or loading throws.
        using var stream = assembly.GetManifestResourceStream("RemoteAccessTerms.txt")
            ?? throw new InvalidOperationException("The Remote Access terms are missing from the build.");
        using var reader = new StreamReader(stream);

        return reader.ReadToEnd();
    }
}
