using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Galdetix.LightningEye.Server.Models;

namespace Galdetix.LightningEye.Server.Helpers;

/// <summary>
/// Keeps the record of the internal CA in a JSON file, newest CA first. The startup points
/// FilePath at the data folder before the certificates are made.
/// </summary>
public static class CaMetadataHelper
{
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Galdetix", "Lightning Eye", "ca-metadata.json");

    public static IEnumerable<CaMetadata> Load()
    {
        if (!File.Exists(FilePath))
            return [];

        return JsonSerializer.Deserialize<List<CaMetadata>>(File.ReadAllText(FilePath)) ?? [];
    }

    /// <summary>
    /// Records the CA as the current one, ahead of the CAs recorded before it.
    /// </summary>
    public static void Save(X509Certificate2 ca)
    {
        var entry = new CaMetadata
        {
            Name = ca.GetNameInfo(X509NameType.SimpleName, false),
            ThumbprintSha1 = ca.Thumbprint,
            SpkiSha256 = Convert.ToHexString(SHA256.HashData(ca.PublicKey.ExportSubjectPublicKeyInfo())),
            ValidFromUtc = ca.NotBefore.ToUniversalTime(),
            ValidToUtc = ca.NotAfter.ToUniversalTime(),
            Subject = ca.Subject,
            Serial = ca.SerialNumber,
        };

        var list = Load().Where(m => !string.Equals(m.ThumbprintSha1, ca.Thumbprint, StringComparison.OrdinalIgnoreCase)).Prepend(entry);

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
    }
}
