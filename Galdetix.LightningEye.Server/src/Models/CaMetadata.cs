/*
 * Plain holder for a certificate's descriptive fields; every string starts as an empty string
 * rather than null.
 */
namespace Galdetix.LightningEye.Server.Models;

public class CaMetadata
{
    public string Name { get; set; } = "";
    public string ThumbprintSha1 { get; set; } = "";
    public string SpkiSha256 { get; set; } = "";
    public System.DateTimeOffset ValidFromUtc { get; set; }
    public System.DateTimeOffset ValidToUtc { get; set; }
    public string Subject { get; set; } = "";
    public string Serial { get; set; } = "";
}
