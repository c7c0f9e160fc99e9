/*
 * Holds a licence record's ids, the customer name and an expiry date that may be absent.
 */
using System;

namespace Galdetix.LightningEye.ServerApp.Models;

public class LicenseResponse
{
    public long Id { get; set; }
    public long SensorId { get; set; }
    public string CustomerName { get; set; } = null!;
    public DateTimeOffset? ExpiryDate { get; set; }
}
