namespace Galdetix.LightningEye.Server.Services;

/// <summary>
/// The sensors the serial bridges have identified, in the order they were first seen.
/// </summary>
public class AvailableSensorService : IAvailableSensorService
{
	private readonly Lock _lock = new();
	private readonly List<string> _sensors = [];

	public IEnumerable<string> Sensors
	{
		get
		{
			using (_lock.EnterScope())
				return _sensors.ToArray();
		}
	}

	public void AddSensor(string sensorId)
	{
		using (_lock.EnterScope())
		{
			if (!_sensors.Contains(sensorId))
				_sensors.Add(sensorId);
		}
	}
}
