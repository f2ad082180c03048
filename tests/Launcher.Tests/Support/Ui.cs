using Avalonia;
using Avalonia.Headless;
using Launcher.Desktop;

namespace Launcher.Tests.Support;

/// <summary>
/// Runs test bodies on the launcher's Avalonia UI thread, on the headless platform.
/// </summary>
public static class Ui
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(Ui));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Task Run(Func<Task> body) =>
        Session.Dispatch(async () =>
        {
            await body();
            return true;
        }, CancellationToken.None);

    /// <summary>Lets the dispatcher run until the condition holds (ten seconds at most).</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }
}
