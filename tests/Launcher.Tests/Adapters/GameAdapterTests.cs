/*
 * Checks the DayZ and Arma 3 adapters against folders built through a TestHome that the class
 * disposes after each test: finding installs, reading DayZ's Steam app manifest for its update
 * state, and turning a launch manifest into game arguments. The launch test also stores and then
 * clears an Arma 3 server password keyed by the manifest's server id, so the two password
 * assertions depend on running in that order.
 */
using Launcher.Core.Models;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Tests.Support;

namespace Launcher.Tests.Adapters;

public sealed class GameAdapterTests : IDisposable
{
    private readonly TestHome _home = new();

    public void Dispose() => _home.Dispose();

    private static LaunchManifest Manifest(string game, params ModReference[] mods) =>
        new(1, "m", "server-1", game, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(5),
            new StructuredLaunchFields("127.0.0.1", 2302, false, mods, null, []));

    [Fact]
    public async Task InstallDetection()
    {
        // With no game folders created yet, both detectors return null rather than throwing.
        Assert.Null(await new DayZInstallDetector().DetectAsync());
        Assert.Null(await new Arma3InstallDetector().DetectAsync());
        // A DayZ folder without its BattlEye launcher is not a launchable install.
        Directory.CreateDirectory(Path.Combine(_home.Library, "steamapps", "common", "DayZ"));
        Assert.Null(await new DayZInstallDetector().DetectAsync());

        // Once the folder holds DayZ_BE.exe, detection succeeds and the executable is that file,
        // with -exe DayZ_x64.exe as the prefix arguments.
        var dayzFolder = _home.Game("DayZ", "DayZ_BE.exe");
        var dayz = (await new DayZInstallDetector().DetectAsync())!;
        Assert.Equal((dayzFolder, Path.Combine(dayzFolder, "DayZ_BE.exe")), (dayz.InstallPath, dayz.ExecutablePath));
        Assert.Equal(["-exe", "DayZ_x64.exe"], dayz.LaunchPrefixArguments);

        var armaFolder = _home.Game("Arma 3", "arma3launcher.exe");
        Assert.Equal(armaFolder, (await new Arma3InstallDetector().DetectAsync())!.InstallPath);
    }

    [Fact]
    public async Task DayZUpdateStatus()
    {
        var install = _home.Game("DayZ", "DayZ_BE.exe");
        var checker = new DayZUpdateChecker();
        // With no appmanifest_221100.acf beside the install, the state is Unknown.
        Assert.Equal(DayZUpdateState.Unknown, (await checker.CheckAsync(install)).State);

        var manifest = Path.Combine(_home.Library, "steamapps", "appmanifest_221100.acf");
        // StateFlags 4 with buildid 1500 and no target build reads as Current, does not block
        // launch, and reports 1500 as the installed build.
        File.WriteAllText(manifest, "\"AppState\"\n{\n\t\"appid\"\t\t\"221100\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"buildid\"\t\t\"1500\"\n}\n");
        var current = await checker.CheckAsync(install);
        Assert.Equal((DayZUpdateState.Current, false, 1500u), (current.State, current.BlocksLaunch, current.InstalledBuildId!.Value));

        // StateFlags 6 with TargetBuildID 1620 reads as UpdateRequired and blocks launch; the
        // required build comes from TargetBuildID, not from buildid.
        File.WriteAllText(manifest, "\"AppState\"\n{\n\t\"StateFlags\"\t\t\"6\"\n\t\"buildid\"\t\t\"1500\"\n\t\"TargetBuildID\"\t\t\"1620\"\n}\n");
        var update = await checker.CheckAsync(install);
        Assert.Equal((DayZUpdateState.UpdateRequired, true, 1620u), (update.State, update.BlocksLaunch, update.RequiredBuildId!.Value));
    }

    [Fact]
    public void LaunchPlans()
    {
        var installed = _home.Installed(221100, "1559212036");
        // The padded name comes out trimmed in -name=; the one false flag adds no argument, so
        // only four flags appear in the expected list.
        var options = new DayZUserLaunchOptions(" Survivor ", "/profiles", true, false, true, true, true);
        // Only the required, installed mod 1559212036 reaches -mod=; the optional mod 9 is left
        // out.
        var dayz = new DayZLaunchAdapter(() => options).CreateLaunchConfiguration(
            Manifest("dayz", new ModReference("steam_workshop", "1559212036", "CF", true, 1, []), new ModReference("steam_workshop", "9", "Optional", false, 2, [])));
        Assert.Equal(
            ["-connect=127.0.0.1", "-port=2302", "-name=Survivor", "-profiles=/profiles", "-skipIntro", "-noPause", "-window", "-doLogs", "-mod=" + installed],
            dayz.Arguments);
        Assert.Equal("127.0.0.1:2302", dayz.ConnectSummary);

        var arma = new Arma3LaunchAdapter();
        // The mods are given with order 2 before order 1; the expected -mod value lists folder 1
        // first, so the plan follows the order field, joined with semicolons.
        var withMods = Manifest("arma3", new ModReference("steam_workshop", "2", "B", true, 2, []), new ModReference("steam_workshop", "1", "A", true, 1, []));
        // An empty password is refused with ArgumentException instead of being stored.
        Assert.Throws<ArgumentException>(() => Arma3LocalLaunchSecrets.SetServerPassword("server-1", ""));
        Arma3LocalLaunchSecrets.SetServerPassword("server-1", "s3cret");
        var plan = arma.CreateLaunchConfiguration(withMods);
        var content = _home.ContentRoot(107410);
        Assert.Equal(["-connect=127.0.0.1", "-port=2302", $"-mod={content}/1;{content}/2", "-password=s3cret"], plan.Arguments);
        // After Clear, the next plan for the same manifest carries no -password= argument.
        Arma3LocalLaunchSecrets.Clear("server-1");
        Assert.DoesNotContain(arma.CreateLaunchConfiguration(withMods).Arguments, argument => argument.StartsWith("-password="));
    }
}
