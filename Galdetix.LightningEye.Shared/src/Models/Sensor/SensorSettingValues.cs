/*
 * Declares immutable positional records that group integer sensor settings: range distance
 * thresholds, warning levels, warning persistence in seconds, feature warning levels, feature
 * persistence and trigger flashes per warning.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor;

public record RangeDistanceThresholds(int Range1, int Range2, int Range3, int Range4);
public record WarningLevels(int Level1, int Level2, int Level3, int Level4);
public record WarningPersistence(int Warning1Secs, int Warning2Secs, int Warning3Secs);
public record FeatureWarningLevels(int F1, int F2, int F3, int F4, int F5, int F6, int F7, int F8);
public record FeaturePersistance(int Feature1, int Feature2);
public record TriggerFlashesPerWarning(int Level1Flashes, int Level2Flashes, int Level3Flashes);
