/*
 * Maps CommandRole values to and from the topic segment strings declared with
 * TopicSegmentAttribute, reading the attribute by reflection on each call.
 */
namespace Galdetix.LightningEye.Shared.Models.Sensor;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public sealed class TopicSegmentAttribute(string segment) : Attribute
{
    public string Segment { get; } = segment;
}

public static class CommandCategoryHelper
{
    public static string GetTopicSegment(this CommandRole value)
    {
        var member = typeof(CommandRole).GetField(value.ToString())!;
        if (Attribute.GetCustomAttribute(member, typeof(TopicSegmentAttribute)) is TopicSegmentAttribute attr)
            return attr.Segment;

        // Every role passed here must carry the attribute; a member without it throws rather than
        // yielding a default segment.
        throw new InvalidOperationException($"Missing TopicSegmentAttribute for {value}");
    }

    public static bool TryParseTopicSegment(string segment, out CommandRole category)
    {
        // Ordinal, case-sensitive match in enum declaration order; with no match the out value is
        // General and false is returned.
        foreach (var v in Enum.GetValues<CommandRole>())
            if (Attribute.GetCustomAttribute(typeof(CommandRole).GetField(v.ToString())!,
                    typeof(TopicSegmentAttribute)) is TopicSegmentAttribute attr &&
                segment.Equals(attr.Segment, StringComparison.Ordinal))
            {
                category = v;
                return true;
            }

        category = CommandRole.General;
        return false;
    }
}
