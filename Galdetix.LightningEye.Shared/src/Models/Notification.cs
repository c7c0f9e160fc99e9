/*
 * Records one sensor status-flag notification over a time span; it counts as active until an end
 * time is set.
 */
using System;
using Galdetix.LightningEye.Shared.Models.Sensor;

namespace Galdetix.LightningEye.Shared.Models;

public class Notification
{
    public long Id { get; set; }

    public string SensorId { get; set; }

    public SystemLevelStatusFlags Flag { get; set; }

    public DateTimeOffset StartDateTime { get; set; }

    public DateTimeOffset? EndDateTime { get; set; }

    public bool IsActive => !EndDateTime.HasValue;
}
