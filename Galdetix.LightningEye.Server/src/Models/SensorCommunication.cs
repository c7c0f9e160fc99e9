/*
 * Records one sensor message with its communication direction and UTC timestamp.
 */
namespace Galdetix.LightningEye.Server.Models;

public class SensorCommunication {
	// EF Core unique Id
	public long     Id           { get; set; }
	public DateTime TimestampUtc { get;      set; }
	
	public CommunicationDirection Direction { get; set; }
	/// <summary>
	/// The null! initializer only silences nullable warnings, so Message stays null until assigned.
	/// </summary>
	public string                 Message   { get; set; } = null!;
}
