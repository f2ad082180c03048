using System.Diagnostics;
using Launcher.Tests.Support;

namespace Launcher.Tests.Desktop;

[Collection(PlatformCollection.Name)]
public sealed class StartTests(PlatformStandIn platform)
{
    /// <summary>
    /// Starts the real program under Xvfb as the Arma 3 launcher: it registers its link handler
    /// and reports its install as the Arma 3 variant.
    /// </summary>
    [Fact]
    public async Task ProgramStartsAsTheRequestedGame()
    {
        using var home = new TestHome();
        // The "-a" flag makes xvfb-run pick a free display number.
        var start = new ProcessStartInfo("xvfb-run")
        {
            ArgumentList = { "-a", "dotnet", Path.Combine(AppContext.BaseDirectory, "Launcher.Desktop.dll"), "--launcher-game=ARMA3" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Set only on the child's environment; the test process itself is unchanged.
        start.Environment["TALDANO_API_BASE_URL"] = platform.BaseUrl;
        using var launcher = Process.Start(start)!;
        try
        {
            for (var i = 0; i < 600 && !platform.Output.ToArray().Any(line => line.Contains("\"launcherVariant\":\"arma3\"")); i++)
                await Task.Delay(50);
            Assert.Contains(platform.Output.ToArray(), line => line.Contains("\"launcherVariant\":\"arma3\""));
            var handler = Path.Combine(home.Root, ".local", "share", "applications", "taldano-dayzplatform.desktop");
            Assert.Contains("MimeType=x-scheme-handler/dayzplatform;", File.ReadAllText(handler));
            Assert.False(launcher.HasExited);
        }
        finally
        {
            // Killing the whole tree also stops the dotnet child that xvfb-run started.
            launcher.Kill(entireProcessTree: true);
        }
    }
}
