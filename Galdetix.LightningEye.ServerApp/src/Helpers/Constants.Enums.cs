/*
 * License states; Unknown is zero, so an unset value reads as Unknown.
 */
namespace Galdetix.LightningEye.ServerApp.Helpers;

// ── Constants.Enums.cs ────────────────────────────────────────────────────────
public enum LicenseStatus
{
    Unknown       = 0,
    Active        = 1,
    AboutToExpire = 2,
    Expired       = 3,
}
