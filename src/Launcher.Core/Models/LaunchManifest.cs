namespace Launcher.Core.Models;

/// <summary>
/// One Workshop (or other provider) item a server needs, in load order.
/// </summary>
public sealed record ModReference(
    string Provider,
    string ExternalId,
    string Name,
    bool Required,
    int LoadOrder,
    IReadOnlyList<string> Dependencies);

/// <summary>
/// The allowlisted scalar fields an adapter may turn into command-line arguments.
/// </summary>
public sealed record StructuredLaunchFields(
    string Address,
    int Port,
    bool PasswordRequired,
    IReadOnlyList<ModReference> Mods,
    string? ConnectProfile,
    IReadOnlyList<string> ExtraAllowlistedFlags);

/// <summary>
/// The platform's ECDSA signature over a manifest's canonical payload, by the named key.
/// </summary>
public sealed record LaunchManifestSignature(string KeyId, string Value);

/// <summary>
/// Signed join data for one server; Signature is null for manifests built locally.
/// </summary>
public sealed record LaunchManifest(
    int Version,
    string Id,
    string ServerId,
    string GameId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    StructuredLaunchFields Fields,
    LaunchManifestSignature? Signature = null)
{
    /// <summary>
    /// A manifest for a server found through Steam discovery: its endpoint and the given mods,
    /// unsigned, valid for five minutes.
    /// </summary>
    public static LaunchManifest ForSteamServer(ServerSummary server, IReadOnlyList<ModReference> mods)
    {
        var endpoint = server.Endpoint
                       ?? throw new InvalidOperationException($"Server {server.Name} has no game endpoint to join.");
        var issuedAt = DateTimeOffset.UtcNow;
        return new LaunchManifest(
            1,
            "steam-direct:" + server.Id,
            server.Id,
            server.GameId,
            issuedAt,
            issuedAt.AddMinutes(5),
            new StructuredLaunchFields(endpoint.Host, endpoint.GamePort, false, mods, null, []));
    }
}

/// <summary>
/// A process plan built by a game adapter; the hints are replaced by a detected install.
/// </summary>
public sealed record StructuredLaunchConfiguration(
    string? ExecutableHint,
    string? WorkingDirectoryHint,
    IReadOnlyList<string> Arguments,
    string ConnectSummary);

/// <summary>
/// A started game process and a task that completes when it exits.
/// </summary>
public sealed record ProcessLaunchSession(int ProcessId, Task Exited);

/// <summary>
/// What a launch produced; Process is null when no process was started.
/// </summary>
public sealed record ServerLaunchResult(string ConnectSummary, ProcessLaunchSession? Process);
