using System.IO.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Galdetix.LightningEye.ServerApp.Models;

namespace Galdetix.LightningEye.ServerApp.Services;

/// <summary>
/// Validation result for all server settings
/// </summary>
/// <param name="HttpsPortError">Error message for HTTPS port, null if valid.</param>
/// <param name="DatabaseLocationError">Error message for database location, null if valid.</param>
/// <param name="SerialPortError">Error message for serial port, null if valid.</param>
public record ServerSettingsValidationResult(string? HttpsPortError, string? DatabaseLocationError, string? SerialPortError)
{
    /// <summary>
    /// Gets whether all settings are valid.
    /// </summary>
    public bool IsValid => HttpsPortError == null && DatabaseLocationError == null && SerialPortError == null;
}
