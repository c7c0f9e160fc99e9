/*
 * Plays a sound by name at a volume percentage that defaults to 100.
 */
namespace Galdetix.LightningEye.ClientApp.Services;

public interface IAudioPlaybackService
{
    void PlaySound(string soundName, double volumePercent = 100);
}
