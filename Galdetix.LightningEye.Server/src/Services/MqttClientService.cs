/*
 * Keeps one MQTT connection to a broker over TLS 1.2 or 1.3 with a username and password, and
 * routes each received message to the first registered handler whose topic filter matches the
 * message topic. The options are configured in the constructor but built only on the first
 * ConnectAsync, and then reused. A disconnect raises ClientDisconnected and then tries to
 * reconnect, unless StopAsync has set the stopping flag. Each successful connect clears the
 * granted-topic cache and resubscribes every registered topic under the subscribe semaphore before
 * raising ClientConnected, so handlers registered while offline take effect on the next connect.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using Galdetix.LightningEye.Server.Helpers;
using Galdetix.LightningEye.Shared.Helpers;

namespace Galdetix.LightningEye.Server.Services;

public class MqttClientService : IMqttClientService {
	public event Func<Task>? ClientConnected;
	public event Action? ClientDisconnected;

	/// <summary>
	/// When the certificate provider returns no CA, no custom validation handler is installed. A
	/// session expiry of uint.MaxValue means, in MQTT 5, that the broker never expires the session.
	/// </summary>
	public MqttClientService(ICertificateProvider certificateProvider, ILogger logger, string brokerAddress, int? brokerPort, string username, string password) {
		_logger = logger;
		var ca = certificateProvider.GetCaCertificate();
		_client = new MqttClientFactory().CreateMqttClient();
		_optionsBuilder = new MqttClientOptionsBuilder()
		                  .WithCredentials(username, password)
		                  .WithSessionExpiryInterval(uint.MaxValue)
		                  .WithTcpServer(brokerAddress, brokerPort, AddressFamily.Unspecified)
		                  .WithTlsOptions(tls => {
			                  tls.UseTls();
			                  tls.WithSslProtocols(SslProtocols.Tls12 | SslProtocols.Tls13);
			                  if (ca is not null) {
				                  tls.WithCertificateValidationHandler(ctx => {
					                  // The chain trusts only the supplied CA as root, and
					                  // revocation is not checked.
					                  var serverCert = new X509Certificate2(ctx.Certificate);
					                  var chain = new X509Chain {
					                                            ChainPolicy = {
					                                                          TrustMode = X509ChainTrustMode.CustomRootTrust,
					                                                          RevocationMode = X509RevocationMode.NoCheck,
					                                                          RevocationFlag = X509RevocationFlag.ExcludeRoot,
					                                                          VerificationFlags = X509VerificationFlags.NoFlag
					                                                          }
					                                            };
					                  chain.ChainPolicy.CustomTrustStore.Add(ca);

					                  // Build fails if the chain does not end at the supplied CA
					                  // or has any other status error; every status is logged in
					                  // one line.
					                  var valid = chain.Build(serverCert);
					                  if (!valid) {
						                  var statuses = string.Join(" | ", chain.ChainStatus.Select(s => $"{s.Status} ({s.StatusInformation.Trim()})"));
						                  _logger.LogError("[TLS] Custom chain INVALID. Status: {statuses}", statuses);
						                  return false;
					                  }

					                  // The chain check alone is not enough: the subject must
					                  // equal exactly "CN=localhost", ignoring case. A certificate
					                  // with the subject "CN=localhost, O=X" is therefore
					                  // rejected.
					                  var subject = ctx.Certificate.Subject;
					                  if (string.IsNullOrEmpty(subject) || !subject.Equals("CN=localhost", StringComparison.OrdinalIgnoreCase)) {
						                  _logger.LogError("[TLS] Error validating certificate subject: {subject}", subject);
						                  return false;
					                  }

					                  return true;
				                  });
			                  }
		                  });
		// These handlers are attached once here and detached in StopAsync.
		_client.ApplicationMessageReceivedAsync += MessageReceived;
		_client.ConnectedAsync += ClientConnectedAsync;
		_client.DisconnectedAsync += ClientDisconnectedAsync;
	}

	private async Task ClientDisconnectedAsync(MqttClientDisconnectedEventArgs arg) {
		ClientDisconnected?.Invoke();

		//If we are stopping the service, do not attempt to reconnect.
		if (_stopping) return;

		await ConnectAsync();
	}

	/// <summary>
	/// The subscribe semaphore is held while resubscribing so that SubscribeAsync cannot change the
	/// cache or handlers halfway through.
	/// </summary>
	private async Task ClientConnectedAsync(MqttClientConnectedEventArgs arg) {
		await _subscribeLock.WaitAsync();
		try {
			// Clear the cache of subscribed topics to ensure we resubscribe to all topics upon
			// reconnection.
			_subscribedTopics.Clear();

			// Keys are copied first; a topic that fails is logged and skipped, so the remaining
			// topics still resubscribe.
			foreach (var topic in _topicHandlers.Keys.ToList()) {
				try {
					await SubscribeToTopic(topic);
				}
				catch (Exception ex) {
					_logger.LogError("Error re-subscribing to {Topic}: {Message}", topic, ex.Message);
				}
			}
		}
		finally {
			_subscribeLock.Release();
		}

		// ClientConnected is raised after the semaphore is released, because SemaphoreSlim is not
		// reentrant and a listener that calls SubscribeAsync would otherwise wait forever.
		if (ClientConnected != null) {
			await ClientConnected.Invoke();
		}
	}

	private readonly ILogger _logger;
	private readonly IMqttClient _client;
	/// <summary>
	/// Stays null until the first connect builds it.
	/// </summary>
	private MqttClientOptions? _options;
	private readonly MqttClientOptionsBuilder _optionsBuilder;
	/// <summary>
	/// Maps a topic filter to its handler, which receives the topic, payload, response topic,
	/// client id and publisher username.
	/// </summary>
	private readonly Dictionary<string, Func<string, string, string?, string?, string?, Task>> _topicHandlers = new();
	/// <summary>
	/// Holds the topics the broker granted on the current connection; it is cleared on every
	/// connect and on stop.
	/// </summary>
	private readonly HashSet<string> _subscribedTopics = [];
	private readonly SemaphoreSlim _subscribeLock = new(1, 1);
	private bool _isConnecting;
	/// <summary>
	/// Volatile because StopAsync sets it while the disconnect callback reads it on another thread.
	/// </summary>
	private volatile bool _stopping;

	public bool IsConnected => _client.IsConnected;

	/// <summary>
	/// The client id is used only while _options is still null. After ConnectAsync("a") has built
	/// the options, ConnectAsync("b") still connects as "a". Errors are logged and not thrown, so
	/// callers must check IsConnected.
	/// </summary>
	public async Task ConnectAsync(string clientId = "", CancellationToken cancellationToken = default) {
		if (_stopping) return;
		try {
			if (!_client.IsConnected && !_isConnecting) {
				_isConnecting = true;

				if (_options == null) {
					if (!string.IsNullOrEmpty(clientId)) {
						_optionsBuilder.WithClientId(clientId);
					}

					_options = _optionsBuilder.Build();
				}

				await _client.ConnectAsync(_options, cancellationToken);
			}
		}
		catch (Exception ex) {
			_logger.LogError("Error connecting to the Broker: {Message}", ex.Message);
		}
		finally {
			_isConnecting = false;
		}
	}

	/// <summary>
	/// The flag is set first so that the disconnect caused below does not start a reconnect.
	/// Registered handlers are kept, but the event hooks are removed even if the client was already
	/// offline.
	/// </summary>
	public async Task StopAsync(CancellationToken cancellationToken = default) {
		// Signal that the client should not attempt to reconnect, as the service is shutting down.
		_stopping = true;
		if (_client.IsConnected) {
			await _subscribeLock.WaitAsync(cancellationToken);
			try {
				foreach (var topic in _subscribedTopics.ToList()) {
					await _client.UnsubscribeAsync(topic, cancellationToken);
				}

				_subscribedTopics.Clear();
			}
			finally {
				_subscribeLock.Release();
			}

			await _client.DisconnectAsync(cancellationToken: cancellationToken);
		}

		_client.ApplicationMessageReceivedAsync -= MessageReceived;
		_client.ConnectedAsync -= ClientConnectedAsync;
		_client.DisconnectedAsync -= ClientDisconnectedAsync;
	}

	/// <summary>
	/// A disconnected client gets one connect attempt. If it is still offline, an UnspecifiedError
	/// result is returned instead of an exception.
	/// </summary>
	public async Task<MqttClientPublishResult> PublishAsync(string topic, string payload, string? responseTopic = null) {
		// Ensure we have an established connection to the MQTT broker before attempting to publish a message.
		if (!_client.IsConnected) {
			await ConnectAsync();
		}

		if (_client.IsConnected) {
			return await _client.PublishAsync(MqttTopicHelper.BuildMqttPublishMessage(topic, payload, responseTopic));
		}

		return new MqttClientPublishResult(null, MqttClientPublishReasonCode.UnspecifiedError, "Client not connected", []);
	}

	/// <summary>
	/// Registering a topic again replaces its handler without resubscribing. If the client is
	/// offline, the handler stays registered and is subscribed on the next connect.
	/// </summary>
	public async Task SubscribeAsync(string topic, Func<string, string, string?, string?, string?, Task> handler, CancellationToken cancellationToken) {
		await _subscribeLock.WaitAsync(cancellationToken);
		try {
			_topicHandlers[topic] = handler;
			if (!_subscribedTopics.Contains(topic)) {
				await SubscribeToTopic(topic, cancellationToken);
			}
		}
		finally {
			_subscribeLock.Release();
		}
	}

	/// <summary>
	/// Offline and not connecting returns an error at once. Connecting but not yet connected falls
	/// through to the same error at the end.
	/// </summary>
	private async Task<MqttClientSubscribeResult> SubscribeToTopic(string topic, CancellationToken cancellationToken = default) {
		if (!_client.IsConnected && !_isConnecting) {
			return new MqttClientSubscribeResult(0, [
				                                        new MqttClientSubscribeResultItem(new MqttTopicFilter(),
					                                        MqttClientSubscribeResultCode.UnspecifiedError)
				                                        ],
				"Client not connected", []);
		}

		if (_client.IsConnected) {
			var filter       = MqttTopicHelper.BuildMqttSubscribeFilter(topic);
			var subscribeResult = await _client.SubscribeAsync(filter, cancellationToken);

			// The topic is cached only when every item is granted QoS 0, 1 or 2. A refused topic
			// stays uncached, so a later SubscribeAsync tries again.
			if (subscribeResult.Items.All(i => i.ResultCode is
				                                   MqttClientSubscribeResultCode.GrantedQoS0
				                                   or MqttClientSubscribeResultCode.GrantedQoS1
				                                   or MqttClientSubscribeResultCode.GrantedQoS2)) {
				_subscribedTopics.Add(topic);
			}
			else {
				_logger.LogWarning("Subscription to {Topic} refused: {Codes}",
					topic, string.Join(", ", subscribeResult.Items.Select(i => i.ResultCode)));
			}

			return subscribeResult;
		}

		return new MqttClientSubscribeResult(0, [
			                                        new MqttClientSubscribeResultItem(new MqttTopicFilter(),
				                                        MqttClientSubscribeResultCode.UnspecifiedError)
			                                        ]
			, "Client not connected", []);
	}

	/// <summary>
	/// When several filters match, such as "a/+" and "a/#" for "a/b", dictionary enumeration order
	/// decides which handler runs. The username is null when the "publisher-username" property is
	/// absent.
	/// </summary>
	private async Task MessageReceived(MqttApplicationMessageReceivedEventArgs arg) {
		var callback = _topicHandlers.FirstOrDefault(t => MqttTopicFilterComparer.Compare(arg.ApplicationMessage.Topic, t.Key) == MqttTopicFilterCompareResult.IsMatch).Value;
		if (callback != null) {
			var message = arg.ApplicationMessage.ConvertPayloadToString();
			var username = arg.ApplicationMessage.UserProperties?.FirstOrDefault(p => p.Name == "publisher-username")?.Value;
			await callback(arg.ApplicationMessage.Topic, message, arg.ApplicationMessage.ResponseTopic, arg.ClientId, username);
		}
	}
}
