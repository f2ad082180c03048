namespace Launcher.Core;

/// <summary>
/// Reads the server id of a <c>dayzplatform://server/{id}</c> link.
/// </summary>
public static class DeepLinkParser
{
    public static bool TryParseServerId(string? uri, out string serverId)
    {
        serverId = "";
        if (!Uri.TryCreate(uri?.Trim(), UriKind.Absolute, out var parsed)
            || !string.Equals(parsed.Scheme, "dayzplatform", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(parsed.Host, "server", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var id = Uri.UnescapeDataString(parsed.AbsolutePath.Trim('/'));
        if (id.Length == 0 || id.Contains('/'))
            return false;
        serverId = id;
        return true;
    }
}
