/*
 * Checks the server's log-in, token, user-management and broker rules over HTTP, using the server
 * fixture's clients. Each test that needs an ordinary user creates one with a random name through
 * the seeded Admin account, so tests do not depend on each other's users. PostLoginAsync,
 * RefreshAsync and Bearer each start from a fresh client from NewClient, and tunnel: true asks for
 * the tunnel variant. ConnectMqttAsync reaches the broker over WebSocket and TLS on the HTTPS
 * port, with an access token as the password.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.Adapter;
using MQTTnet.Server;
using Galdetix.LightningEye.Shared.Models;

namespace LightningEye.Server.Tests;

[Collection(nameof(ServerCollection))]
public class AuthTests(ServerFixture server)
{
    /// <summary>
    /// The password given to every user these tests create.
    /// </summary>
    private const string Password = "secret";

    [Fact]
    public async Task Login_SeededAndCreatedUsers_WrongPasswordIs401()
    {
        // The name "Admin" is seeded with the password "admin" and the ADMIN role.
        var (status, admin) = await PostLoginAsync(server.NewClient(), "Admin", "admin");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(["ADMIN"], admin!.User.Roles);
        Assert.NotEmpty(admin.Token.AccessToken);
        Assert.NotEmpty(admin.Token.RefreshToken);

        var user = await CreateUserAsync(AccessScope.Local);
        Assert.Equal(HttpStatusCode.OK, (await PostLoginAsync(server.NewClient(), user, Password)).Status);
        // A wrong password and an unknown name both get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostLoginAsync(server.NewClient(), user, "wrong")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostLoginAsync(server.NewClient(), "nobody", Password)).Status);
    }

    [Fact]
    public async Task AccessScope_LocalUserIsRefusedOverTheTunnel_PlantUserIsNot()
    {
        var local = await CreateUserAsync(AccessScope.Local);
        var plant = await CreateUserAsync(AccessScope.Plant);

        // A Local user's log-in through the tunnel client is refused with 403, while a Plant
        // user's succeeds.
        Assert.Equal(HttpStatusCode.Forbidden, (await PostLoginAsync(server.NewClient(tunnel: true), local, Password)).Status);
        var (status, plantLogin) = await PostLoginAsync(server.NewClient(tunnel: true), plant, Password);
        Assert.Equal(HttpStatusCode.OK, status);

        // The default policy holds every request to the token's scopes.
        var localLogin = (await PostLoginAsync(server.NewClient(), local, Password)).Login!;
        // A token that a Local user got outside the tunnel is still refused when used through the
        // tunnel.
        Assert.Equal(HttpStatusCode.Forbidden, (await Bearer(localLogin, tunnel: true).GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Bearer(plantLogin!, tunnel: true).GetAsync("/api/users")).StatusCode);
    }

    [Fact]
    public async Task Refresh_IssuesNewTokensAndRetiresTheOldRefreshToken()
    {
        var login = (await PostLoginAsync(server.NewClient(), await CreateUserAsync(AccessScope.Local), Password)).Login!;

        // A refresh returns a new pair, with a refresh token that differs from the old one.
        var response = await RefreshAsync(login.Token.RefreshToken);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var refreshed = (await response.Content.ReadFromJsonAsync<LoginResponse>())!;
        Assert.NotEqual(login.Token.RefreshToken, refreshed.Token.RefreshToken);
        Assert.Equal(HttpStatusCode.OK, (await Bearer(refreshed).GetAsync("/api/users")).StatusCode);

        // The replaced refresh token no longer works, and an empty one is rejected as a bad
        // request.
        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(login.Token.RefreshToken)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await RefreshAsync("")).StatusCode);
    }

    [Fact]
    public async Task Logout_RevokesTheRefreshAndTheAccessToken()
    {
        var login = (await PostLoginAsync(server.NewClient(), await CreateUserAsync(AccessScope.Local), Password)).Login!;
        var client = Bearer(login);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/auth/logout", new RefreshTokenRequest(login.Token.RefreshToken))).StatusCode);

        // The access token is refused right away, before it expires, and so is the refresh token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(login.Token.RefreshToken)).StatusCode);
    }

    [Fact]
    public async Task ListUsers_NeedsALogin()
    {
        var users = await (await server.LoginAsync("Local", "local")).GetFromJsonAsync<AppUser[]>("/api/users");

        // Both seeded users are listed as default, each with a single role.
        Assert.Contains(users!, u => u is { Username: "Admin", IsDefault: true } && u.Roles.SequenceEqual(["ADMIN"]));
        Assert.Contains(users!, u => u is { Username: "Local", IsDefault: true } && u.Roles.SequenceEqual(["USER"]));
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.NewClient().GetAsync("/api/users")).StatusCode);
    }

    [Fact]
    public async Task CreateUser_IsForAdmins_AndADuplicateNameIs409()
    {
        // The same request is sent twice, so the second POST is a duplicate.
        var request = new CreateUserRequest(NewName(), Password, Password, "USER", AccessScope.Plant);
        var admin = await server.LoginAsync("Admin", "admin");

        // A USER is refused with 403 even though the request itself is valid.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await server.LoginAsync("Local", "local")).PostAsJsonAsync("/api/users", request)).StatusCode);

        var response = await admin.PostAsJsonAsync("/api/users", request);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var created = (await response.Content.ReadFromJsonAsync<AppUser>())!;
        // Created users are never marked as default.
        Assert.Equal((request.Username, AccessScope.Plant, false), (created.Username, created.Access, created.IsDefault));
        Assert.Equal(["USER"], created.Roles);

        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/users", request)).StatusCode);
    }

    [Fact]
    public async Task UpdateUser_OwnPasswordNeedsTheCurrentOne_OthersOnlyByAnAdmin()
    {
        var name = await CreateUserAsync(AccessScope.Local);
        var login = (await PostLoginAsync(server.NewClient(), name, Password)).Login!;
        var self = Bearer(login);
        var url = $"/api/users/{login.User.Id}";

        // Changing your own password with a wrong current password gives 400, and the right one
        // gives 200.
        Assert.Equal(HttpStatusCode.BadRequest, (await self.PutAsJsonAsync(url, new UpdateUserRequest(name, "newpass", "newpass", "wrong"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await self.PutAsJsonAsync(url, new UpdateUserRequest(name, "newpass", "newpass", Password))).StatusCode);
        // The session that changed the password stays signed in.
        Assert.Equal(HttpStatusCode.OK, (await self.GetAsync("/api/users")).StatusCode);
        // The old password stops working at once.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostLoginAsync(server.NewClient(), name, Password)).Status);
        Assert.Equal(HttpStatusCode.OK, (await PostLoginAsync(server.NewClient(), name, "newpass")).Status);

        var admin = await server.LoginAsync("Admin", "admin");
        var local = (await admin.GetFromJsonAsync<AppUser[]>("/api/users"))!.Single(u => u.Username == "Local");
        // A non-admin may not update another user, even with nothing to change.
        Assert.Equal(HttpStatusCode.Forbidden, (await self.PutAsJsonAsync($"/api/users/{local.Id}", new UpdateUserRequest("Local", null, null, null))).StatusCode);

        // An admin can rename a user and change its role and access scope in one request, without
        // any password.
        var response = await admin.PutAsJsonAsync(url, new UpdateUserRequest(name + "x", null, null, null, "ADMIN", AccessScope.Plant));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var updated = (await response.Content.ReadFromJsonAsync<AppUser>())!;
        Assert.Equal((name + "x", AccessScope.Plant), (updated.Username, updated.Access));
        Assert.Equal(["ADMIN"], updated.Roles);
        // A role change ends the user's sessions.
        Assert.Equal(HttpStatusCode.Unauthorized, (await self.GetAsync("/api/users")).StatusCode);
    }

    [Fact]
    public async Task DeleteUser_IsForAdmins_AndEndsTheUsersSessions()
    {
        var login = (await PostLoginAsync(server.NewClient(), await CreateUserAsync(AccessScope.Local), Password)).Login!;
        var user = Bearer(login);
        var url = $"/api/users/{login.User.Id}";
        var admin = await server.LoginAsync("Admin", "admin");

        // A user cannot delete itself; an admin gets 204.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.DeleteAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync(url)).StatusCode);

        Assert.DoesNotContain((await admin.GetFromJsonAsync<AppUser[]>("/api/users"))!, u => u.Id == login.User.Id);
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/api/users")).StatusCode);
        // A second delete of the same id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync(url)).StatusCode);
    }

    [Fact]
    public async Task Mqtt_AccessTokenConnectsAsItsUser_ARevokedOneDoesNot()
    {
        var name = await CreateUserAsync(AccessScope.Local);
        var login = (await PostLoginAsync(server.NewClient(), name, Password)).Login!;
        var clientId = NewName();
        // One client is used for both connection attempts.
        using var mqtt = new MqttClientFactory().CreateMqttClient();

        Assert.True(await ConnectMqttAsync(mqtt, clientId, name, login.Token.AccessToken));
        // On the broker, the connection's session stores the user id taken from the token, under
        // the name-identifier claim type.
        var connection = (await server.Factory.Services.GetRequiredService<MqttServer>().GetClientsAsync()).Single(c => c.Id == clientId);
        Assert.Equal(login.User.Id, connection.Session.Items[ClaimTypes.NameIdentifier]);

        // Logging out drops the session's connection, and its access token no longer connects.
        var disconnected = new TaskCompletionSource();
        // The handler is attached before logging out so the drop cannot be missed. WaitAsync
        // throws if the drop does not come within 10 seconds.
        mqtt.DisconnectedAsync += _ => { disconnected.TrySetResult(); return Task.CompletedTask; };
        await Bearer(login).PostAsJsonAsync("/api/auth/logout", new RefreshTokenRequest(login.Token.RefreshToken));
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(await ConnectMqttAsync(mqtt, clientId, name, login.Token.AccessToken));
    }

    /// <summary>
    /// Eight hex digits from a new GUID, for example "user3f9a0c1b".
    /// </summary>
    private static string NewName() => "user" + Guid.NewGuid().ToString("N")[..8];

    private static async Task<(HttpStatusCode Status, LoginResponse? Login)> PostLoginAsync(HttpClient client, string user, string password)
    {
        var response = await client.PostAsJsonAsync("/api/auth/login", new LoginRequest(user, password));
        // The body is read only on success; otherwise Login is null and only the status is kept.
        return (response.StatusCode, response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<LoginResponse>() : null);
    }

    /// <summary>
    /// Refreshing needs no bearer header, so a bare client is used.
    /// </summary>
    private Task<HttpResponseMessage> RefreshAsync(string refreshToken) =>
        server.NewClient().PostAsJsonAsync("/api/auth/refresh", new RefreshTokenRequest(refreshToken));

    /// <summary>Creates a USER through the admin and returns its name.</summary>
    private async Task<string> CreateUserAsync(AccessScope scope)
    {
        var name = NewName();
        var admin = await server.LoginAsync("Admin", "admin");
        (await admin.PostAsJsonAsync("/api/users", new CreateUserRequest(name, Password, Password, "USER", scope))).EnsureSuccessStatusCode();
        return name;
    }

    private HttpClient Bearer(LoginResponse login, bool tunnel = false)
    {
        var client = server.NewClient(tunnel);
        // Only this client carries the token; the fixture's other clients stay anonymous.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token.AccessToken);
        return client;
    }

    /// <summary>True when the broker accepts the connection, false when it refuses it.</summary>
    private async Task<bool> ConnectMqttAsync(IMqttClient mqtt, string clientId, string user, string accessToken)
    {
        // The handler returns true for every server certificate.
        var options = new MqttClientOptionsBuilder()
            .WithWebSocketServer(o => o.WithUri($"wss://127.0.0.1:{server.HttpsPort}/mqtt"))
            .WithTlsOptions(o => o.UseTls().WithCertificateValidationHandler(_ => true))
            .WithClientId(clientId)
            .WithCredentials(user, accessToken)
            .Build();
        // A refusal can come back as a failing result code or as MqttConnectingFailedException,
        // and both become false.
        try
        {
            return (await mqtt.ConnectAsync(options)).ResultCode == MqttClientConnectResultCode.Success;
        }
        catch (MqttConnectingFailedException)
        {
            return false;
        }
    }
}
