/*
 * Turns a structured launch configuration into either a logged dry run or a real game process.
 * LaunchAsync builds one summary line first, so the development path and the real path log the
 * same text with any password argument masked. A real launch needs both a working directory and an
 * executable hint, and it resolves a relative executable against that directory. Each argument is
 * passed to the process on its own. The returned session carries the process id and a task that
 * finishes, and disposes the process, when the game exits.
 */
using System.Diagnostics;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

public sealed class SafeProcessLauncher : IProcessLauncher
{
    private readonly IDiagnosticLogger _logger;

    public SafeProcessLauncher(IDiagnosticLogger logger)
    {
        _logger = logger;
    }

    public Task<ProcessLaunchSession?> LaunchAsync(
        StructuredLaunchConfiguration configuration,
        bool allowRealLaunch,
        CancellationToken cancellationToken = default)
    {
        // Select is lazy, so redaction runs only when string.Join enumerates it. Only the logged
        // text is masked; the real arguments added below come straight from
        // configuration.Arguments.
        var redactedArgs = configuration.Arguments.Select(RedactSensitiveArgument);
        var message =
            $"exe={configuration.ExecutableHint}; cwd={configuration.WorkingDirectoryHint}; args=[{string.Join(' ', redactedArgs)}]; connect={configuration.ConnectSummary}";

        if (!allowRealLaunch)
        {
            _logger.Info($"Development launch mode (no process started): {message}");
            // A null session tells the caller that no process exists to track.
            return Task.FromResult<ProcessLaunchSession?>(null);
        }

        if (string.IsNullOrWhiteSpace(configuration.WorkingDirectoryHint)
            || string.IsNullOrWhiteSpace(configuration.ExecutableHint))
        {
            throw new InvalidOperationException("Real game launch requires a detected local game installation and executable.");
        }

        // A rooted hint is used as given; otherwise e.g. hint "game.exe" with working directory
        // "C:\Games\X" resolves to "C:\Games\X\game.exe".
        var executablePath = Path.IsPathRooted(configuration.ExecutableHint)
            ? configuration.ExecutableHint
            : Path.Combine(configuration.WorkingDirectoryHint, configuration.ExecutableHint);

        if (!File.Exists(executablePath))
        {
            throw new InvalidOperationException($"Game executable was not found at {executablePath}");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = configuration.WorkingDirectoryHint,
            UseShellExecute = false
        };

        foreach (var arg in configuration.Arguments)
        {
            // ArgumentList hands each item to the process as one argument, so leading and trailing
            // double quotes are removed rather than passed through literally, e.g.
            // "\"-name=Player\"" becomes -name=Player.
            startInfo.ArgumentList.Add(arg.Trim('"'));
        }

        _logger.Warn($"Starting local game process: {message}");
        var process = Process.Start(startInfo)
                      ?? throw new InvalidOperationException("Game process could not be started.");

        return Task.FromResult<ProcessLaunchSession?>(new ProcessLaunchSession(
            process.Id,
            WaitForExitAndDisposeAsync(process)));
    }

    private static string RedactSensitiveArgument(string argument)
    {
        // The prefix match ignores case and the double quotes that the launch unwraps, so
        // "-Password=abc" and "\"-password=abc\"" are also logged as -password=<redacted>; every
        // other argument is logged unchanged.
        if (argument.Trim('"').StartsWith("-password=", StringComparison.OrdinalIgnoreCase))
        {
            return "-password=<redacted>";
        }

        return argument;
    }

    private static async Task WaitForExitAndDisposeAsync(Process process)
    {
        // The process handle lives as long as the session task and is disposed here after exit.
        using (process)
        {
            await process.WaitForExitAsync();
        }
    }
}
