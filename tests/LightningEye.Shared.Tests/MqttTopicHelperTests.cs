/*
 * Pins the topic names MqttTopicHelper builds and the delivery settings it attaches to each topic
 * family. Each theory row gives a family's subscribe and publish quality of service. It also gives
 * whether published messages are retained and whether a response topic may be attached. Topics
 * outside the tree are refused by both builders.
 */
using Galdetix.LightningEye.Shared.Helpers;
using Galdetix.LightningEye.Shared.Models.Sensor;
using MQTTnet.Protocol;

namespace LightningEye.Shared.Tests;

public class MqttTopicHelperTests
{
    [Fact]
    public void Topic_builders_give_the_topic_tree()
    {
        Assert.Equal("sensor/discovery", MqttTopicHelper.DiscoveryTopic());
        Assert.Equal("sensor/LE1/data", MqttTopicHelper.SensorBroadcastTopic("LE1"));
        Assert.Equal("sensor/LE1/config", MqttTopicHelper.SensorConfigTopic("LE1"));
        Assert.Equal("sensor/LE1/commands/client", MqttTopicHelper.SensorCommandTopic("LE1", CommandRole.Client));
        // Even CommandRole.None has its own segment.
        Assert.Equal("sensor/LE1/commands/none", MqttTopicHelper.SensorCommandTopic("LE1", CommandRole.None));
        // The '+' single-level wildcard matches every role's command topic.
        Assert.Equal("sensor/LE1/commands/+", MqttTopicHelper.SensorAllCommandSubscriptionTopic("LE1"));
        Assert.Equal("client-7/response", MqttTopicHelper.ResponseTopic("client-7"));
        Assert.Equal("server/LE1/config", MqttTopicHelper.ServerSensorConfigTopic("LE1"));
        Assert.Equal("server/LE1/config/ops/op-9/update", MqttTopicHelper.ServerSensorConfigOperationStateTopic("LE1", "op-9"));

        // Every role's segment parses back to that role.
        foreach (var role in Enum.GetValues<CommandRole>())
            Assert.True(CommandCategoryHelper.TryParseTopicSegment(role.GetTopicSegment(), out var parsed) && parsed == role);
    }

    [Theory]
    [InlineData("sensor/discovery", MqttQualityOfServiceLevel.AtLeastOnce, MqttQualityOfServiceLevel.AtLeastOnce, true, false)]
    [InlineData("sensor/LE1/data", MqttQualityOfServiceLevel.AtMostOnce, MqttQualityOfServiceLevel.AtMostOnce, true, false)]
    [InlineData("sensor/LE1/config", MqttQualityOfServiceLevel.AtLeastOnce, MqttQualityOfServiceLevel.AtLeastOnce, true, false)]
    [InlineData("sensor/LE1/commands/general", MqttQualityOfServiceLevel.AtLeastOnce, MqttQualityOfServiceLevel.AtLeastOnce, false, true)]
    [InlineData("client-7/response", MqttQualityOfServiceLevel.AtLeastOnce, MqttQualityOfServiceLevel.AtLeastOnce, false, false)]
    [InlineData("server/LE1/config", MqttQualityOfServiceLevel.AtLeastOnce, MqttQualityOfServiceLevel.AtLeastOnce, false, true)]
    [InlineData("server/LE1/config/ops/op-9/update", MqttQualityOfServiceLevel.AtMostOnce, MqttQualityOfServiceLevel.AtMostOnce, true, false)]
    public void Each_topic_family_has_its_delivery_rules(string topic, MqttQualityOfServiceLevel subscribeQos,
        MqttQualityOfServiceLevel publishQos, bool retained, bool takesResponseTopic)
    {
        // The quality of service on the subscribe filter built for the topic.
        Assert.Equal(subscribeQos, MqttTopicHelper.BuildMqttSubscribeFilter(topic).QualityOfServiceLevel);

        var message = MqttTopicHelper.BuildMqttPublishMessage(topic, "{}");
        // Compared as a tuple, so both settings show in one failure. For example, sensor/LE1/data
        // publishes AtMostOnce and retained.
        Assert.Equal((publishQos, retained), (message.QualityOfServiceLevel, message.Retain));

        // Topics that take no response topic throw InvalidOperationException when given one,
        // rather than dropping it.
        if (takesResponseTopic)
            Assert.Equal("client-7/response", MqttTopicHelper.BuildMqttPublishMessage(topic, "{}", "client-7/response").ResponseTopic);
        else
            Assert.Throws<InvalidOperationException>(() => MqttTopicHelper.BuildMqttPublishMessage(topic, "{}", "client-7/response"));
    }

    [Fact]
    public void Unknown_topic_is_refused()
    {
        // Both builders throw ArgumentOutOfRangeException for a topic outside the tree.
        Assert.Throws<ArgumentOutOfRangeException>(() => MqttTopicHelper.BuildMqttSubscribeFilter("other/topic"));
        Assert.Throws<ArgumentOutOfRangeException>(() => MqttTopicHelper.BuildMqttPublishMessage("other/topic", "{}"));
    }
}
