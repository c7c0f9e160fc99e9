/*
 * Light or dark map appearance; Light is the zero default.
 */
namespace Galdetix.LightningEye.ClientApp.Models;

public enum MapTheme
{
    Light,
    Dark
}
