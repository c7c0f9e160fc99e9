using System.Collections;
using System.Security.Claims;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Server.Services;
using Galdetix.LightningEye.Shared.Helpers;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Galdetix.LightningEye.Server.BrokerMQTT;

/// <summary>
/// Hosted service that runs the embedded MQTT broker and wires up topic-level authentication and authorization.
/// The server and serial bridges authenticate with stored credentials, users with JWT tokens, and every client
/// is checked against topic permissions before being allowed to subscribe or publish.
/// </summary>
public class BrokerMqttService : IHostedService, IMqttClientManager
{
    /// <summary>
    /// Logger instance used for logging MQTT client connections, disconnections, and authorization events.
    /// </summary>
    private readonly ILogger<BrokerMqttService> _logger;

    /// <summary>
    /// Service that tracks available sensor identifiers.
    /// </summary>
    private readonly IAvailableSensorService _availableSensorService;

    /// <summary>
    /// Service that validates JWT tokens for authentication.
    /// </summary>
    private readonly ITokenValidator _tokenValidator;

    /// <summary>
    /// Service that verifies credentials against encrypted secrets.
    /// </summary>
    private readonly ISecretService _secretService;

    /// <summary>
    /// Service for tracking component health status.
    /// </summary>
    private readonly IHealthService _healthService;

    /// <summary>
    /// The underlying MQTTnet server instance that handles TCP/WebSocket MQTT connections.
    /// </summary>
    private readonly MqttServer _server;

    /// <summary>
    /// Service that keeps the set of revoked JWTs and rejects future MQTT connections that present one.
    /// </summary>
    private readonly IJwtBlacklistService _jwtBlacklistService;

    /// <summary>
    /// Initializes the broker with all required services and subscribes to MQTTnet server events.
    /// </summary>
    /// <param name="server">The underlying MQTTnet server instance.</param>
    /// <param name="logger">Logger for connection and authorization diagnostics.</param>
    /// <param name="availableSensorService">Service providing sensor identifier information.</param>
    /// <param name="tokenValidator">JWT token validator for user authentication.</param>
    /// <param name="secretService">Service for verifying embedded server and serial credentials.</param>
    /// <param name="healthService">Service for tracking MQTT component health.</param>
    /// <param name="jwtBlacklistService">Service that rejects MQTT connections presenting a revoked JWT.</param>
    public BrokerMqttService(
        MqttServer server,
        ILogger<BrokerMqttService> logger,
        IAvailableSensorService availableSensorService,
        ITokenValidator tokenValidator,
        ISecretService secretService,
        IHealthService healthService,
        IJwtBlacklistService jwtBlacklistService)
    {
        _logger = logger;
        _availableSensorService = availableSensorService;
        _tokenValidator = tokenValidator;
        _secretService = secretService;
        _healthService = healthService;
        _jwtBlacklistService = jwtBlacklistService;
        _server = server;

        // The authentication and authorization handlers are attached here, before the hosted
        // service starts, so no connection can reach the broker before the checks are in place.
        _server.ValidatingConnectionAsync += OnValidatingConnectionAsync;
        _server.InterceptingSubscriptionAsync += OnInterceptingSubscriptionAsync;
        _server.InterceptingPublishAsync += OnInterceptingPublishAsync;
        _server.ClientConnectedAsync += OnClientConnectedAsync;
        _server.ClientDisconnectedAsync += OnClientDisconnectedAsync;
        _server.StartedAsync += OnServerStartedAsync;
        _server.StoppedAsync += OnServerStoppedAsync;
    }

    /// <summary>
    /// Logs that the broker has started.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A completed task.</returns>
    public Task StartAsync(CancellationToken ct)
    {
        _logger.LogInformation("MQTT broker has started");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribes from all MQTTnet server events and sets the health status to Unhealthy.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A completed task.</returns>
    public Task StopAsync(CancellationToken ct)
    {
        _server.ValidatingConnectionAsync -= OnValidatingConnectionAsync;
        _server.InterceptingSubscriptionAsync -= OnInterceptingSubscriptionAsync;
        _server.InterceptingPublishAsync -= OnInterceptingPublishAsync;
        _server.ClientConnectedAsync -= OnClientConnectedAsync;
        _server.ClientDisconnectedAsync -= OnClientDisconnectedAsync;
        _server.StartedAsync -= OnServerStartedAsync;
        _server.StoppedAsync -= OnServerStoppedAsync;

        // The client count is reset to 0 because no connections are tracked once the handlers are
        // detached.
        _healthService.UpdateBrokerMqttHealth(Shared.Models.HealthStatus.Unhealthy, 0);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Terminates the first open MQTT connection whose session belongs to the given refresh token.
    /// </summary>
    /// <param name="refreshTokenId">The refresh-token id of the session that logged out.</param>
    public async Task DisconnectByRefreshTokenIdAsync(string refreshTokenId)
    {
        // This is a snapshot of the connected clients, so a client that connects after this call
        // is not seen.
        IList<MqttClientStatus> clients = await _server.GetClientsAsync();

        foreach (MqttClientStatus client in clients)
        {
            IDictionary? items = client.Session?.Items;
            // Only JWT sessions have a RefreshTokenId, because the claims are copied into session
            // items during connection validation. Server and serial-bridge sessions are therefore
            // always skipped.
            if (items == null || !items.Contains("RefreshTokenId"))
            {
                continue;
            }

            // If the value is not a string, there is no match, so the client is not disconnected.
            if (items["RefreshTokenId"] is string tokenId && tokenId == refreshTokenId)
            {
                _logger.LogInformation("Disconnecting MQTT client {ClientId} due to logout (RefreshTokenId={RefreshTokenId})", client.Id, refreshTokenId);

                await client.DisconnectAsync();

                // The method stops at the first match, so at most one connection is dropped per
                // call.
                return;
            }
        }
    }

    /// <summary>
    /// Terminates every open MQTT connection whose JWT belongs to the given user, excluding the
    /// one tied to <paramref name="exceptRefreshTokenId"/>.
    /// </summary>
    /// <param name="userId">The authenticated user whose other sessions should be revoked.</param>
    /// <param name="exceptRefreshTokenId">The current session's refresh-token id, kept connected.</param>
    public async Task DisconnectByUserIdAsync(string userId, string? exceptRefreshTokenId = null)
    {
        IList<MqttClientStatus> clients = await _server.GetClientsAsync();

        foreach (MqttClientStatus client in clients)
        {
            IDictionary? items = client.Session?.Items;
            // Only JWT sessions carry the NameIdentifier claim, so internal clients are never
            // disconnected here.
            if (items == null || !items.Contains(ClaimTypes.NameIdentifier))
            {
                continue;
            }

            if (items[ClaimTypes.NameIdentifier] as string == userId)
            {
                // A null exceptRefreshTokenId disconnects every session of the user. A session
                // with no RefreshTokenId is disconnected even when an exception is given.
                if (exceptRefreshTokenId == null
                    || !items.Contains("RefreshTokenId")
                    || (items["RefreshTokenId"] as string) != exceptRefreshTokenId)
                {
                    _logger.LogInformation("Disconnecting MQTT client {ClientId}: sessions of user {UserId} were revoked", client.Id, userId);

                    await client.DisconnectAsync();
                }
            }
        }
    }

    /// <summary>
    /// Handles client connection events -- records the connection in the health service and logs the event.
    /// </summary>
    /// <param name="arg">Event arguments containing client ID and user information.</param>
    /// <returns>A completed task.</returns>
    private Task OnClientConnectedAsync(ClientConnectedEventArgs arg)
    {
        // Record MQTT client connection
        _healthService.BrokerMqttClientConnected();

        // SessionItems is indexed directly, so a missing role must not throw and should come back
        // as null. A null role is logged as is.
        string? role = arg.SessionItems[ClaimTypes.Role] as string;

        _logger.LogInformation(
            "MQTT connected: clientId={ClientId}, user={User}, role={Role}",
            arg.ClientId,
            arg.UserName,
            role);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles client disconnection events -- records the disconnection in the health service and logs the event.
    /// </summary>
    /// <param name="arg">Event arguments containing client ID and user information.</param>
    /// <returns>A completed task.</returns>
    private Task OnClientDisconnectedAsync(ClientDisconnectedEventArgs arg)
    {
        // Record MQTT client disconnection
        _healthService.BrokerMqttClientDisconnected();

        string? role = arg.SessionItems[ClaimTypes.Role] as string;

        _logger.LogInformation(
            "MQTT disconnected: clientId={ClientId}, user={User}, role={Role}",
            arg.ClientId,
            arg.UserName,
            role);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles server start event -- sets health status to Healthy.
    /// </summary>
    /// <param name="arg">Server event arguments.</param>
    /// <returns>A completed task.</returns>
    private Task OnServerStartedAsync(System.EventArgs arg)
    {
        // Record MQTT broker server started/healthy
        _healthService.UpdateBrokerMqttHealth(Shared.Models.HealthStatus.Healthy, 0);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles server stop event -- sets health status to Unhealthy.
    /// </summary>
    /// <param name="arg">Server event arguments.</param>
    /// <returns>A completed task.</returns>
    private Task OnServerStoppedAsync(System.EventArgs arg)
    {
        // Record MQTT broker server stopped/unhealthy
        _healthService.UpdateBrokerMqttStatus(Shared.Models.HealthStatus.Unhealthy);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Validates incoming MQTT connections. Authentication order: first checks whether the password
    /// matches an embedded server secret (for internal server logins), then checks
    /// per-broker serial authentication configs, and finally falls back to JWT token validation for
    /// regular users.
    /// </summary>
    /// <param name="context">Connection validation context with username/password from CONNECT packet.</param>
    /// <returns>A completed task; sets <see cref="ValidatingConnectionEventArgs.ReasonCode"/> to indicate success or failure.</returns>
    private Task OnValidatingConnectionAsync(ValidatingConnectionEventArgs context)
    {
        // The password field carries either a stored secret or a JWT, depending on which branch
        // matches.
        string? tokenOrPass = context.Password;

        string? username = context.UserName;

        // Check if it's the server client
        if (_secretService.Verify(Constants.ServerMqttAuthConfig.Target, username, tokenOrPass))
        {
            context.SessionItems[ClaimTypes.Role] = "SERVER";

            return Accept();
        }

        // Check per-broker serial authentications: the serial bridge authenticates with its own broker credentials
        // and is then authorized (by topic) exactly like a sensor client
        if (Constants.SerialBridgesMqttAuthConfig.Any(c => _secretService.Verify(c.Target, username, tokenOrPass)))
        {
            context.SessionItems[ClaimTypes.Role] = "SENSOR";

            return Accept();
        }

        // If it's not the server, check JWT token
        try
        {
            ClaimsPrincipal? principal = _tokenValidator.ValidateToken(tokenOrPass);

            if (principal == null)
            {
                _logger.LogWarning("Invalid JWT token for user {User}", context.UserName);

                return Reject();
            }

            // The revocation check runs after signature validation, so only well-formed tokens are
            // looked up.
            if (_jwtBlacklistService.IsRevoked(principal))
            {
                _logger.LogWarning("Revoked JWT token for user {User}", context.UserName);

                return Reject();
            }

            string? role = principal.FindFirst(ClaimTypes.Role)?.Value;

            if (string.IsNullOrEmpty(role))
            {
                _logger.LogWarning("JWT doesn't have role associated");

                return Reject();
            }

            // These internal roles may only come from the credential branches above. A token
            // carrying them is refused, so a user cannot gain broker-internal topic rights through
            // a JWT.
            if (role is "SERVER" or "SENSOR")
            {
                string internalRole = role == "SERVER" ? "Server" : "Sensor";

                _logger.LogWarning("Internal role {InternalRole}, requires password.", internalRole);

                return Reject();
            }

            // Copy the token's claims into the connection context
            foreach (System.Security.Claims.Claim claim in principal.Claims)
            {
                context.SessionItems[claim.Type] = claim.Value;
            }

            // Keep the client's own identifier as the assigned client identifier
            context.AssignedClientIdentifier = context.ClientId;

            // When NameIdentifier is missing, userId is null. Any existing session with this
            // client id then counts as held by another user.
            return AcceptIfClientIdAvailableAsync(principal.FindFirst(ClaimTypes.NameIdentifier)?.Value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "JWT validation error");

            return Reject();
        }

        async Task AcceptIfClientIdAvailableAsync(string? userId)
        {
            if (await IsClientIdHeldByOtherAsync(context.ClientId, userId))
            {
                _logger.LogWarning("Client identifier {ClientId} is not available to user {User}", context.ClientId, context.UserName);

                await Reject();

                return;
            }

            await Accept();
        }

        Task Accept()
        {
            context.ReasonCode = MqttConnectReasonCode.Success;

            return Task.CompletedTask;
        }

        Task Reject()
        {
            context.ReasonCode = MqttConnectReasonCode.NotAuthorized;

            // The same reason string is sent for every rejection, including credential and
            // client-id failures.
            context.ReasonString = "Invalid JWT Token.";

            _logger.LogInformation("User {Username} not allowed to connect", username);

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Determines whether a client identifier belongs to an internal client or to a session owned by another user.
    /// </summary>
    /// <param name="clientId">The client identifier requested in the CONNECT packet.</param>
    /// <param name="userId">The user identifier from the presented JWT.</param>
    /// <returns><c>true</c> if the identifier may not be used by this user.</returns>
    private async Task<bool> IsClientIdHeldByOtherAsync(string clientId, string? userId)
    {
        // Internal client ids (the server and every available sensor) are never given to a JWT
        // user, even when no session exists for them yet.
        if (clientId == Constants.ServerMqttAuthConfig.ClientId || _availableSensorService.Sensors.Any(s => s == clientId))
        {
            return true;
        }

        IList<MqttSessionStatus> sessions = await _server.GetSessionsAsync();

        foreach (MqttSessionStatus session in sessions)
        {
            if (session.Id != clientId)
            {
                continue;
            }

            IDictionary? items = session.Items;
            string? owner = items != null && items.Contains(ClaimTypes.NameIdentifier) ? items[ClaimTypes.NameIdentifier] as string : null;

            // A session with no recorded owner, such as one from an internal client, is treated as
            // held by someone else. Only the same NameIdentifier may take over an existing
            // session.
            return owner == null || owner != userId;
        }

        // No session with this id exists, so the id is free.
        return false;
    }

    /// <summary>
    /// Authorizes MQTT topic subscriptions. Sensors are limited to their own sensor-all command topic;
    /// the server is allowed broader topic access; users are limited to their own response topics, discovery topics
    /// and sensor broadcast/config topics.
    /// </summary>
    /// <param name="context">Subscription interception context containing topic filter and session role.</param>
    /// <returns>A completed task; sets <see cref="InterceptingSubscriptionEventArgs.ProcessSubscription"/> based on the authorization decision.</returns>
    private Task OnInterceptingSubscriptionAsync(InterceptingSubscriptionEventArgs context)
    {
        string? role = context.SessionItems[ClaimTypes.Role] as string;

        string clientId = context.ClientId;

        string topic = context.TopicFilter.Topic;

        string? username = context.UserName;

        if (string.IsNullOrEmpty(role) || string.IsNullOrEmpty(clientId))
        {
            return Deny();
        }

        // The role alone is not enough. The client id must be a known sensor and the username must
        // belong to a bridge config, so one bridge cannot claim a role it does not hold.
        if (role == "SENSOR" && _availableSensorService.Sensors.Any(s => s == clientId) && Constants.SerialBridgesMqttAuthConfig.Any(s => s.Username == username))
        {
            // Topics and validations for sensors.
            // A sensor (serial bridge) may only subscribe to its own sensor-all command topic, nothing else
            if (MqttTopicHelper.IsExactSensorAllCommandSubscriptionTopic(topic, clientId))
            {
                return Allow();
            }

            return Deny();
        }

        // The server must match the configured client id and username, not just the SERVER role.
        if (role == "SERVER" && Constants.ServerMqttAuthConfig.ClientId == clientId && Constants.ServerMqttAuthConfig.Username == username)
        {
            // Topics and validations for server
            if (MqttTopicHelper.IsExactBroadcastWildcardTopic(topic) || MqttTopicHelper.IsExactServerSensorConfigWildcardTopic(topic) || MqttTopicHelper.IsExactDiscoveryTopic(topic) || MqttTopicHelper.IsExactResponseTopic(topic, clientId))
            {
                return Allow();
            }

            return Deny();
        }

        // Users have no separate identity check here. The response topic is tied to their own
        // client id, which is why their client id is protected at connect time.
        if (role is "ADMIN" or "USER")
        {
            // Topics and validations for users and admins: their own response topics, the discovery topic,
            // the broadcast/config topics of the sensors and the sensor-server config operation state topics.
            if (MqttTopicHelper.IsExactResponseTopic(topic, clientId) || MqttTopicHelper.IsExactDiscoveryTopic(topic) || MqttTopicHelper.IsAnySensorBroadcastOrConfigTopic(topic, _availableSensorService.Sensors) || MqttTopicHelper.MatchesServerSensorConfigOperationStateFormat(topic))
            {
                return Allow();
            }
        }


        // Any other role, and any ADMIN or USER topic that falls outside the list, ends here.
        return Deny();

        Task Allow()
        {
            context.ProcessSubscription = true;

            context.ReasonString = $"User has been successfully subscribed to topic {topic}.";

            _logger.LogInformation("Client {ClientId} subscribed to the topic {Topic} ", clientId, topic);

            return Task.CompletedTask;
        }

        Task Deny()
        {
            context.ProcessSubscription = false;

            context.ReasonString = $"User does not have permission to subscribe to this topic.";

            _logger.LogInformation(
                "Client {ClientId} does not have permission to subscribe to the topic {Topic} ",
                clientId,
                topic);

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Authorizes MQTT publish operations based on client session role.
    /// Sensors: own broadcast topic, discovery, and any response topic.
    /// Server: sensor command/config topics, sensor-server config operation state topics, and any response topic.
    /// Admins: exact sensor command topics and exact sensor-server config topics of available sensors.
    /// Users: always denied.
    /// Always denied when the role is missing or the client ID is spoofed.
    /// </summary>
    /// <param name="context">Publish interception context containing topic and session role information.</param>
    /// <returns>A completed task; sets <see cref="MQTTnet.Server.InterceptingPublishEventArgs.ProcessPublish"/> based on the authorization decision.</returns>
    private Task OnInterceptingPublishAsync(InterceptingPublishEventArgs context)
    {
        string? role = context.SessionItems[ClaimTypes.Role] as string;

        string clientId = context.ClientId;

        string topic = context.ApplicationMessage.Topic;

        string? username = context.UserName;

        // Allow and Deny overwrite this value before the finally block logs it, so the initial
        // true is only logged if a helper throws first.
        bool allowed = true;

        try
        {
            // USER is refused outright, before any topic is evaluated.
            if (string.IsNullOrEmpty(role) || string.IsNullOrEmpty(clientId) || role == "USER")
            {
                return Deny();
            }

            if (role == "SENSOR" && _availableSensorService.Sensors.Any(s => s == clientId) && Constants.SerialBridgesMqttAuthConfig.Any(s => s.Username == username))
            {
                // A sensor may publish to any response topic, not only its own.
                if (MqttTopicHelper.IsExactSensorBroadcastTopic(topic, clientId) || MqttTopicHelper.IsExactDiscoveryTopic(topic) || MqttTopicHelper.MatchesAnyResponseTopic(topic))
                {
                    return Allow();
                }

                return Deny();
            }

            if (role == "SERVER" && Constants.ServerMqttAuthConfig.ClientId == clientId && Constants.ServerMqttAuthConfig.Username == username)
            {
                if (MqttTopicHelper.IsAnySensorCommandOrConfigTopic(topic, _availableSensorService.Sensors) || MqttTopicHelper.MatchesServerSensorConfigOperationStateFormat(topic) || MqttTopicHelper.MatchesAnyResponseTopic(topic))
                {
                    return Allow();
                }

                return Deny();
            }

            if (role == "ADMIN")
            {
                // Admins may publish only to exact command and config topics of sensors that are
                // currently available, not to wildcard or unknown sensor ids.
                if (MqttTopicHelper.IsAnyExactSensorCommandTopic(topic, _availableSensorService.Sensors, Shared.Models.Sensor.CommandRole.None) || MqttTopicHelper.IsAnyExactServerSensorConfigTopic(topic, _availableSensorService.Sensors))
                {
                    return Allow();
                }
            }

            return Deny();
        }
        finally
        {
            _logger.LogInformation(
                            "MQTT publish: clientId={ClientId}, topic={Topic}, role={Role}, allowed={Allowed}",
                            clientId,
                            topic,
                            role,
                            allowed);
        }

        Task Allow()
        {
            allowed = true;

            context.ProcessPublish = true;

            // Every allowed message is stamped with the authenticated username. The publisher's
            // own identity claim therefore comes from the broker, not from the message.
            context.ApplicationMessage.UserProperties ??= [];

            context.ApplicationMessage.UserProperties.RemoveAll(p => p.Name == "publisher-username");

            // Internal clients were verified by their CONNECT username; JWT clients use the name
            // claim from their token. A missing name is stamped as "unknown".
            string? stampedName = role is "SERVER" or "SENSOR" ? username : context.SessionItems[ClaimTypes.Name] as string;

            context.ApplicationMessage.UserProperties.Add(new MqttUserProperty("publisher-username", stampedName ?? "unknown"));

            return Task.CompletedTask;
        }

        Task Deny()
        {
            context.ProcessPublish = false;

            allowed = false;

            return Task.CompletedTask;
        }
    }
}
