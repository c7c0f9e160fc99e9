/*
 * Builds the MQTT topic strings used between sensors, server and clients. It also turns a topic
 * into an MQTTnet subscribe filter or publish message, with QoS and retain set by the topic's
 * shape. Both builders classify a topic with the same ordered chain of prefix, suffix and
 * substring checks. A new topic kind therefore has to be added to GetSubscribeQoS and
 * GetPublishPolicy, or building it throws. The IsExact helpers compare ordinally against a freshly
 * built topic, while the Matches helpers test only parts of the string.
 */
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using Galdetix.LightningEye.Shared.Models.Sensor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdetix.LightningEye.Shared.Helpers;

public static class MqttTopicHelper
{
   public static string DiscoveryTopic() => "sensor/discovery";
   public static string SensorBroadcastTopic(string sensorId) => $"sensor/{sensorId}/data";
   public static string SensorConfigTopic(string sensorId) => $"sensor/{sensorId}/config";
   public static string SensorCommandTopic(string sensorId, CommandRole category) => $"sensor/{sensorId}/commands/{CommandCategoryHelper.GetTopicSegment(category)}";
   /// <summary>
   /// The + wildcard matches exactly one topic level, so this subscription covers the command topic
   /// of every category for the sensor but nothing nested deeper.
   /// </summary>
   public static string SensorAllCommandSubscriptionTopic(string sensorId) => $"sensor/{sensorId}/commands/+";
   /// <summary>
   /// Here the client id is the first level rather than following a sensor/ or server/ prefix,
   /// which is why the response checks below test only the /response suffix.
   /// </summary>
   public static string ResponseTopic(string clientId) => $"{clientId}/response";
   public static string ServerSensorConfigTopic(string sensorId) => $"server/{sensorId}/config";
   /// <summary>
   /// Because it ends in /update rather than /config, this topic falls through the server-config
   /// and command branches and is classified only by the operation-state check.
   /// </summary>
   public static string ServerSensorConfigOperationStateTopic(string sensorId, string operationId) => $"server/{sensorId}/config/ops/{operationId}/update";

   /// <summary>
   /// A topic of unrecognised shape makes GetSubscribeQoS throw ArgumentOutOfRangeException; for
   /// example sensor/+/data passes the broadcast check and gets AtMostOnce.
   /// </summary>
   public static MqttTopicFilter BuildMqttSubscribeFilter(string topic)
   {
      var qos = GetSubscribeQoS(topic);

      return new MqttTopicFilterBuilder()
            .WithTopic(topic)
            .WithQualityOfServiceLevel(qos)
            .Build();
   }

   /// <summary>
   /// For example, sensor/abc/commands/x with response topic client1/response is classed as a
   /// command, giving AtLeastOnce, no retain, and the MQTT 5 response topic property set.
   /// </summary>
   public static MqttApplicationMessage BuildMqttPublishMessage(string topic, string payload, string? responseTopic = null)
   {
      var policy = GetPublishPolicy(topic);

      var builder = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithQualityOfServiceLevel(policy.Qos)
            .WithRetainFlag(policy.Retain);

      if (responseTopic is not null)
      {
         // MatchesSensorCommandsFormat also accepts server/.../config topics, so a response topic
         // is allowed there too; any other topic given a response topic throws.
         if (MatchesSensorCommandsFormat(topic) is false)
         {
            throw new InvalidOperationException("ResponseTopic should only be set for command messages.");
         }

         builder.WithResponseTopic(responseTopic);
      }

      return builder.Build();
   }

   public static bool IsExactDiscoveryTopic(string topic) => string.Equals(topic, DiscoveryTopic(), StringComparison.Ordinal);

   /// <summary>
   /// Passing + compares against the wildcard string literally; no MQTT wildcard matching is done.
   /// </summary>
   public static bool IsExactSensorBroadcastTopic(string topic, string sensorIdOrWildcard) => string.Equals(topic, SensorBroadcastTopic(sensorIdOrWildcard), StringComparison.Ordinal);
   public static bool IsExactSensorConfigTopic(string topic, string sensorId) => string.Equals(topic, SensorConfigTopic(sensorId), StringComparison.Ordinal);
   public static bool IsExactServerSensorConfigTopic(string topic, string sensorId) => string.Equals(topic, ServerSensorConfigTopic(sensorId), StringComparison.Ordinal);
   public static bool IsExactSensorCommandTopic(string topic, string sensorId, CommandRole commandCategory) => string.Equals(topic, SensorCommandTopic(sensorId, commandCategory), StringComparison.Ordinal);
   public static bool IsExactResponseTopic(string topic, string clientId) => string.Equals(topic, ResponseTopic(clientId), StringComparison.Ordinal);
   public static bool IsExactSensorAllCommandSubscriptionTopic(string topic, string sensorId) => string.Equals(topic, SensorAllCommandSubscriptionTopic(sensorId), StringComparison.Ordinal);
   public static bool IsExactBroadcastWildcardTopic(string topic) => string.Equals(topic, SensorBroadcastTopic("+"), StringComparison.Ordinal);
   public static bool IsExactServerSensorConfigWildcardTopic(string topic) => string.Equals(topic, ServerSensorConfigTopic("+"), StringComparison.Ordinal);
   /// <summary>
   /// Only the prefix is checked, so any category segment and any deeper levels after /commands/
   /// match.
   /// </summary>
   public static bool MatchesAnySensorCommandTopic(string topic, string sensorId) => topic.StartsWith($"sensor/{sensorId}/commands/", StringComparison.Ordinal);
   public static bool MatchesAnyResponseTopic(string topic) => topic.EndsWith($"/response", StringComparison.Ordinal);
   /// <summary>
   /// Any levels between sensor/ and /data pass, including +, so both concrete and wildcard
   /// broadcast topics are accepted.
   /// </summary>
   public static bool MatchesSensorBroadcastFormat(string topic) => topic.StartsWith("sensor/", StringComparison.Ordinal) && topic.EndsWith("/data", StringComparison.Ordinal);

   static bool MatchesSensorConfigFormat(string topic) => topic.StartsWith("sensor/", StringComparison.Ordinal) && topic.EndsWith("/config", StringComparison.Ordinal);
   /// <summary>
   /// &amp;&amp; binds tighter than ||, so this is true for sensor/.../commands/... topics or for
   /// server/.../config topics.
   /// </summary>
   static bool MatchesSensorCommandsFormat(string topic) => topic.StartsWith("sensor/", StringComparison.Ordinal) && topic.Contains("/commands/", StringComparison.Ordinal) || topic.StartsWith("server/", StringComparison.Ordinal) && topic.EndsWith("/config", StringComparison.Ordinal);
   static bool MatchesResponseFormat(string topic) => topic.EndsWith("/response", StringComparison.Ordinal);
   static bool MatchesServerSensorConfigFormat(string topic) => topic.StartsWith("server/", StringComparison.Ordinal) && topic.EndsWith("/config", StringComparison.Ordinal);
   public static bool MatchesServerSensorConfigOperationStateFormat(string topic) => topic.StartsWith("server/", StringComparison.Ordinal) && topic.Contains("/config/ops/", StringComparison.Ordinal) && topic.EndsWith("/update", StringComparison.Ordinal);


   /// <summary>
   /// Retain makes the broker keep the last message on the topic and hand it to new subscribers.
   /// </summary>
   readonly record struct PublishPolicy(MqttQualityOfServiceLevel Qos, bool Retain);

   /// <summary>
   /// The first matching check wins, and discovery is tested before the looser shape checks. A
   /// server/.../config topic already satisfies the command check, which yields the same
   /// AtLeastOnce.
   /// </summary>
   static MqttQualityOfServiceLevel GetSubscribeQoS(string topic)
   {
      if (IsExactDiscoveryTopic(topic)) return MqttQualityOfServiceLevel.AtLeastOnce;
      if (MatchesSensorBroadcastFormat(topic)) return MqttQualityOfServiceLevel.AtMostOnce;
      if (MatchesSensorConfigFormat(topic)) return MqttQualityOfServiceLevel.AtLeastOnce;
      if (MatchesSensorCommandsFormat(topic)) return MqttQualityOfServiceLevel.AtLeastOnce;
      if (MatchesResponseFormat(topic)) return MqttQualityOfServiceLevel.AtLeastOnce;
      if (MatchesServerSensorConfigFormat(topic)) return MqttQualityOfServiceLevel.AtLeastOnce;
      if (MatchesServerSensorConfigOperationStateFormat(topic)) return MqttQualityOfServiceLevel.AtMostOnce;
      throw new ArgumentOutOfRangeException(nameof(topic), topic, "Unknown MQTT topic.");
   }

   /// <summary>
   /// Discovery, broadcast, sensor config and operation-state messages are retained, while command,
   /// response and server config messages are not. Unknown shapes throw, as in GetSubscribeQoS.
   /// </summary>
   static PublishPolicy GetPublishPolicy(string topic)
   {
      if (IsExactDiscoveryTopic(topic)) return new PublishPolicy(MqttQualityOfServiceLevel.AtLeastOnce, true);
      if (MatchesSensorBroadcastFormat(topic)) return new PublishPolicy(MqttQualityOfServiceLevel.AtMostOnce, true);
      if (MatchesSensorConfigFormat(topic)) return new PublishPolicy(MqttQualityOfServiceLevel.AtLeastOnce, true);
      if (MatchesSensorCommandsFormat(topic)) return new PublishPolicy(MqttQualityOfServiceLevel.AtLeastOnce, false);
      if (MatchesResponseFormat(topic)) return new PublishPolicy(MqttQualityOfServiceLevel.AtLeastOnce, false);
      if (MatchesServerSensorConfigFormat(topic)) return new PublishPolicy(MqttQualityOfServiceLevel.AtLeastOnce, false);
      if (MatchesServerSensorConfigOperationStateFormat(topic)) return new PublishPolicy(MqttQualityOfServiceLevel.AtMostOnce, true);
      throw new ArgumentOutOfRangeException(nameof(topic), topic, "Unknown MQTT topic.");
   }

   /// <summary>
   /// Any stops at the first matching id, and an empty sensorIds sequence gives false.
   /// </summary>
   public static bool IsAnySensorBroadcastOrConfigTopic(string topic, IEnumerable<string> sensorIds) => sensorIds.Any(id => IsExactSensorBroadcastTopic(topic, id) || IsExactSensorConfigTopic(topic, id));
   public static bool IsAnySensorCommandOrConfigTopic(string topic, IEnumerable<string> sensorIds) => sensorIds.Any(id => MatchesAnySensorCommandTopic(topic, id) || IsExactSensorConfigTopic(topic, id));
   public static bool IsAnyExactSensorCommandTopic(string topic, IEnumerable<string> sensorIds, CommandRole commandCategory) => sensorIds.Any(id => IsExactSensorCommandTopic(topic, id, commandCategory));
   public static bool IsAnyExactServerSensorConfigTopic(string topic, IEnumerable<string> sensorIds) => sensorIds.Any(id => IsExactServerSensorConfigTopic(topic, id));
}
