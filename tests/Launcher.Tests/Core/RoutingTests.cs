/*
 * Tests start-up routing. The --launcher-game switch matches without regard to case and its value
 * comes back lower case, an unknown game is not supported, and no switch gives null. Deep links
 * yield an id only for the scheme "dayzplatform" with host "server" and one path segment, where a
 * trailing slash is allowed.
 */
using Launcher.Core;

namespace Launcher.Tests.Core;

public sealed class RoutingTests
{
    [Fact]
    public void LauncherGameArgumentIsCaseInsensitive()
    {
        var game = CombinedLauncherRouter.ResolveRequestedGame(["--verbose", "--LAUNCHER-GAME=ARMA3"]);
        Assert.Equal("arma3", game);
        Assert.True(CombinedLauncherRouter.IsSupportedGame(game));
        Assert.False(CombinedLauncherRouter.IsSupportedGame(CombinedLauncherRouter.ResolveRequestedGame(["--launcher-game=minecraft"])));
        Assert.Null(CombinedLauncherRouter.ResolveRequestedGame([]));
    }

    [Theory]
    [InlineData("dayzplatform://server/abc", "abc")]
    [InlineData("DAYZPLATFORM://server/abc/", "abc")]
    [InlineData("dayzplatform://server/", null)]
    [InlineData("dayzplatform://join/abc", null)]
    [InlineData("https://server/abc", null)]
    [InlineData("dayzplatform://server/a/b", null)]
    [InlineData("not a link", null)]
    public void DeepLinks(string uri, string? expected)
    {
        // The returned bool must match whether an id is expected. When parsing fails, the id comes
        // back as an empty string.
        Assert.Equal(expected is not null, DeepLinkParser.TryParseServerId(uri, out var id));
        Assert.Equal(expected ?? "", id);
    }
}
