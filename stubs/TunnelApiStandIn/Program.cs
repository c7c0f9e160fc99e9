// Stand-in for the outside TunnelAPI licence and tunnel server, which cannot be had here. Usage:
//   dotnet run --project stubs/TunnelApiStandIn [--urls http://127.0.0.1:5080]
// By default it listens where the ServerApp's TunnelApiSettings:BaseUrl points. It holds no licences and cannot know
// a sensor's secret code, so it checks a request's form only and grants nothing a licence would: /tunnels/licence
// answers 404 (no licence), /tunnels/activate refuses, /tunnels/status reports no active tunnel, and
// /tunnels/deactivate accepts a well-formed request of either body shape: the ServerApp's (Shared's
// TunnelDeactivationRequest) or the cleanup tool's (serial_number, hash, timestamp, nonce).
using System.Text.Json;
using System.Text.Json.Nodes;
using Galdetix.LightningEye.Shared.Models.Api;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null)
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();

app.MapPost("/tunnels/licence", (TunnelLicenceRequest request, ILogger<Program> logger) =>
{
    logger.LogInformation("No licence for sensor {Serial}", request.SerialNumber);
    return Results.NotFound();
});

app.MapPost("/tunnels/activate", (TunnelActivationRequest request, ILogger<Program> logger) =>
{
    logger.LogWarning("Tunnel activation refused for sensor {Serial}: no active licence", request.SerialNumber);
    return Results.Problem("No active licence for this sensor.", statusCode: StatusCodes.Status403Forbidden);
});

app.MapPost("/tunnels/status", (TunnelStatusRequest request) => new TunnelStatusResponse(false));

app.MapPost("/tunnels/deactivate", (JsonObject body, ILogger<Program> logger) =>
{
    // The cleanup tool names the serial number and the hash otherwise.
    if (body.Remove("serial_number", out var serial) && body.Remove("hash", out var hash))
    {
        body["serialNumber"] = serial;
        body["deactivationHash"] = hash;
    }

    var request = body.Deserialize<TunnelDeactivationRequest>(JsonSerializerOptions.Web);
    // Both clients sign as DeactivationSignature does: a 64-digit lowercase hex HMAC-SHA256 over a Unix time and a
    // 32-digit lowercase hex nonce.
    if (string.IsNullOrWhiteSpace(request?.SerialNumber) || !IsHex(request.DeactivationHash, 64) || request.Timestamp <= 0
        || !IsHex(request.Nonce, 32))
    {
        logger.LogWarning("Malformed tunnel deactivation refused");
        return Results.BadRequest();
    }

    logger.LogInformation("Tunnel deactivated for sensor {Serial}", request.SerialNumber);
    return Results.Ok();
});

app.Run();

static bool IsHex(string? value, int length) => value?.Length == length && value.All(char.IsAsciiHexDigitLower);
