namespace Galdetix.LightningEye.Server.Models;

#region Enums

/// <summary>
/// Direction of a sensor communication event.
/// </summary>
public enum CommunicationDirection
{
  /// <summary>Data received from the physical sensor.</summary>
  FromSensor = 0,

  /// <summary>Data sent to the physical sensor over the serial port.</summary>
  ToSensor = 1
}

#endregion
