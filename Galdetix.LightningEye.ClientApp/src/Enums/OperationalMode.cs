/*
 * Sensor operating modes; only FSG and MaintenanceMode carry Display name keys.
 */
using System.ComponentModel.DataAnnotations;

namespace Galdetix.LightningEye.ClientApp.Enums;

public enum OperationalMode
{
    [Display(Name = "operational_mode_fsg")]
    FSG,

    [Display(Name = "operational_mode_maintenance")]
    MaintenanceMode,

    Operational
}
