/*
 * Classifies a token by matching it case-insensitively against the Pattern of each TokenType
 * member that carries a TokenTypeAttribute, skipping Unknown. Members are tried in enum value
 * order and the first hit wins.
 */
using System.Reflection;

namespace Galdetix.LightningEye.Shared.Models.Sensor;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public sealed class TokenTypeAttribute(string pattern) : Attribute
{
    public string Pattern { get; } = pattern;
}

public static class TokenTypeHelper
{
    public static bool TryMatch(string token, out TokenType type, out string? detail)
    {
        foreach (var candidate in Enum.GetValues<TokenType>())
        {
            if (candidate == TokenType.Unknown) continue;
            var field = typeof(TokenType).GetField(candidate.ToString());
            if (field?.GetCustomAttribute(typeof(TokenTypeAttribute)) is not TokenTypeAttribute attr) continue;
            if (token.Equals(attr.Pattern, StringComparison.OrdinalIgnoreCase))
            {
                type = candidate;
                detail = null;
                return true;
            }
            // A prefix match returns the trimmed remainder, so with a pattern such as "OK", "ok
            // 42" gives "42"; it returns before any later member is tried, even one that would
            // match exactly.
            if (token.StartsWith(attr.Pattern, StringComparison.OrdinalIgnoreCase))
            {
                type = candidate;
                detail = token[attr.Pattern.Length..].Trim();
                return true;
            }
        }
        type = TokenType.Unknown;
        detail = null;
        return false;
    }
}
