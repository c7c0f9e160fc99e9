/*
 * Token refresh outcome: refreshed, sign-in needed, or retry.
 */
namespace Galdetix.LightningEye.ClientApp.Services;

public enum RefreshResult { Refreshed, SigninNeeded, Retry }
