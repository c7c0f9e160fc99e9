/*
 * Tunnel activation request body; TermsVersion may be left out and is then null.
 */
namespace Galdetix.LightningEye.Shared.Models.Api;

public record TunnelActivationRequest(
    string SerialNumber,
    string ActivationHash,
    long Timestamp,
    string Nonce,
    string? TermsVersion = null);
