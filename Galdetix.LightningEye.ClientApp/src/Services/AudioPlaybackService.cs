using System.Diagnostics;
using Avalonia.Platform;

namespace Galdetix.LightningEye.ClientApp.Services;

/// <summary>
/// Plays the sounds under Assets/Sounds ({name}.wav) with the system's sound player (paplay),
/// so playback never blocks the caller. Without a player or sound device it only logs.
/// </summary>
public class AudioPlaybackService : IAudioPlaybackService
{
    private readonly ILogger<AudioPlaybackService> _logger;

    public AudioPlaybackService(ILogger<AudioPlaybackService> logger)
    {
        _logger = logger;
    }

    public void PlaySound(string soundName, double volumePercent = 100)
    {
        try
        {
            var file = Path.Combine(Path.GetTempPath(), $"LightningEye-{soundName}.wav");
            if (!File.Exists(file))
            {
                using var asset = AssetLoader.Open(new Uri($"avares://ClientApp/Assets/Sounds/{soundName}.wav"));
                using var output = File.Create(file);
                asset.CopyTo(output);
            }

            // paplay's volume runs from 0 to 65536 (full volume).
            var volume = (int)(Math.Clamp(volumePercent, 0, 100) / 100 * 65536);
            Process.Start(new ProcessStartInfo("paplay", $"--volume={volume} \"{file}\"") { UseShellExecute = false });
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not play sound {SoundName}", soundName);
        }
    }
}
