/*
 * Starts the TunnelAPI web app on a real loopback socket, lays out a scratch folder as the cleanup
 * tool expects to find an install, runs the built tool as a child process there, and checks both
 * what the API logged and what the tool left behind and printed. The tunnel-info.json file is what
 * links the two: its ApiBaseUrl carries the port the API actually got, so the tool's deactivation
 * call reaches this test's server. The second test needs no socket and posts well-formed requests
 * through the in-memory client to check that nothing is granted.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Galdetix.LightningEye.Shared.Models.Api;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;

namespace LightningEye.Cleanup.Tests;

public class CleanupTests
{
    [Fact]
    public async Task Cleanup_deactivates_the_tunnel_at_the_TunnelAPI_removes_its_files_and_warns_of_Windows_steps()
    {
        // Port 0 lets the system pick a free port. Fake logging collects the app's log records so
        // the test can assert on them afterwards.
        using var tunnelApi = new WebApplicationFactory<Program>()
            .WithWebHostBuilder(b => b.UseSetting("urls", "http://127.0.0.1:0").ConfigureLogging(l => l.AddFakeLogging()));
        // Kestrel is needed because the tool runs in another process and the default test server
        // only answers in-memory clients. The address can only be read after StartServer has bound
        // it.
        tunnelApi.UseKestrel();
        tunnelApi.StartServer();
        var apiBaseUrl = tunnelApi.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        // The tool sits in the server's folder, beside ServerApp; the folder it runs from stands in for ProgramData.
        var scratch = Directory.CreateTempSubdirectory("lightning-eye-cleanup-").FullName;
        var toolFolder = Directory.CreateDirectory(Path.Combine(scratch, "Server")).FullName;
        // The tool's files and the Meziantou libraries it loads are copied together, since the
        // tool runs from this folder rather than the test output folder.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "LightningEye.Cleanup*")
                     .Concat(Directory.GetFiles(AppContext.BaseDirectory, "Meziantou.*.dll")))
            File.Copy(file, Path.Combine(toolFolder, Path.GetFileName(file)));
        var external = Directory.CreateDirectory(Path.Combine(scratch, "ServerApp", "External")).FullName;
        File.WriteAllText(Path.Combine(external, "config.yml"), "ingress: []");
        File.WriteAllText(Path.Combine(external, "le-tunnel.exe"), "");
        // Creates the logs folder and keeps its parent, so the data folder exists with a subfolder
        // inside it.
        var dataFolder = Directory.CreateDirectory(Path.Combine(scratch, "Galdetix", "Lightning Eye", "logs")).Parent!.FullName;
        File.WriteAllText(Path.Combine(dataFolder, "tunnel-info.json"),
            JsonSerializer.Serialize(new { SerialNumber = "LE123", SecretCode = "secret", ApiBaseUrl = apiBaseUrl }));

        // The working directory is the scratch folder, which the tool treats as its data root.
        var tool = Process.Start(new ProcessStartInfo(Path.Combine(toolFolder, "LightningEye.Cleanup"))
        {
            WorkingDirectory = scratch, RedirectStandardOutput = true
        })!;
        // Output is read to the end before waiting for exit, so a full output pipe cannot block
        // the tool while the test waits.
        var output = await tool.StandardOutput.ReadToEndAsync();
        await tool.WaitForExitAsync();

        // The deactivate endpoint logs this only after the body passes its form checks, so a match
        // means the tool sent a well-formed request for LE123.
        Assert.Contains(tunnelApi.Services.GetFakeLogCollector().GetSnapshot(),
            r => r.Message == "Tunnel deactivated for sensor LE123");
        Assert.False(Directory.Exists(Path.Combine(scratch, "ServerApp")));
        Assert.False(Directory.Exists(Path.Combine(scratch, "Galdetix")));
        // These steps fail off Windows; the test expects a warning for each and still a success
        // line at the end.
        Assert.Contains("Warning: Could not access My store", output);
        Assert.Contains("Warning: Could not remove credential 'LightningEye.AuthToken'", output);
        Assert.Contains("Warning: Could not remove tunnel service", output);
        Assert.Contains("Cleanup Completed Successfully", output);
        // Only reached when every assertion passed.
        Directory.Delete(scratch, recursive: true);
    }

    [Fact]
    public async Task TunnelApi_grants_no_licence_and_no_tunnel()
    {
        using var tunnelApi = new WebApplicationFactory<Program>();
        var client = tunnelApi.CreateClient();
        // The hash and nonce are lowercase hex of the lengths the API checks, so the requests are
        // well-formed.
        string hash = new('a', 64), nonce = new('b', 32);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        var licence = await client.PostAsJsonAsync("/tunnels/licence", new TunnelLicenceRequest("LE123", hash, timestamp, nonce));
        var activation = await client.PostAsJsonAsync("/tunnels/activate",
            new TunnelActivationRequest("LE123", hash, timestamp, nonce, "1.0"));
        var status = await client.PostAsJsonAsync("/tunnels/status", new TunnelStatusRequest("LE123", hash, timestamp, nonce));

        Assert.Equal(HttpStatusCode.NotFound, licence.StatusCode);
        // Activation answers with a 403 problem response, which is not a success.
        Assert.False(activation.IsSuccessStatusCode);
        Assert.False((await status.Content.ReadFromJsonAsync<TunnelStatusResponse>())!.TunnelActive);
    }
}
