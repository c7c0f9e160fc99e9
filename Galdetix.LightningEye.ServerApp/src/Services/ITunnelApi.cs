/*
 * Refit interface for the tunnel service: each method POSTs a request object as the body to a
 * /tunnels route, covering licence lookup, activation, deactivation and status, and returns an
 * IApiResponse.
 */
using System.Threading.Tasks;
using Refit;
using Galdetix.LightningEye.ServerApp.Models;
using Galdetix.LightningEye.Shared.Models.Api;

namespace Galdetix.LightningEye.ServerApp.Services;

public interface ITunnelApi
{
    [Post("/tunnels/licence")]
    Task<IApiResponse<LicenseResponse>> GetActiveLicenseAsync([Body] TunnelLicenceRequest request);

    [Post("/tunnels/activate")]
    Task<IApiResponse<TunnelResponse>> ActivateTunnelAsync([Body] TunnelActivationRequest request);

    [Post("/tunnels/deactivate")]
    Task<IApiResponse> DeactivateTunnelAsync([Body] TunnelDeactivationRequest request);

    [Post("/tunnels/status")]
    Task<IApiResponse<TunnelStatusResponse>> GetTunnelStatusAsync([Body] TunnelStatusRequest request);
}
