/*
 * Defines two custom claim-type string constants, each equal to its name.
 */
namespace Galdetix.LightningEye.Shared.Models;

public class CustomClaimTypes
{
    public const string Access = "Access";

    public const string RefreshTokenId = "RefreshTokenId";
}
