using DiscordRPC;
using DiscordRPC.Message;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Discord settings from the platform config: whether presence is offered and for which
/// Discord application.
/// </summary>
public sealed record DiscordLauncherConfig(bool Enabled, string? ApplicationId, string? LargeImageKey);

/// <summary>
/// Shows the launcher in Discord: browsing, or playing a server with a join button. A friend's
/// Join reaches <see cref="JoinRequested"/> with the server id, which is the join secret.
/// </summary>
public sealed class DiscordPresenceService(IDiagnosticLogger logger) : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly DateTime _launcherStartedUtc = DateTime.UtcNow;
    private DiscordRpcClient? _client;
    private DiscordLauncherConfig? _config;
    private RichPresence? _presence;
    private bool _userEnabled;
    private volatile bool _ready;

    /// <summary>Raised on Discord's thread with the server id of a friend's Join.</summary>
    public event Action<string>? JoinRequested;

    /// <summary>True once the Discord client has answered the handshake.</summary>
    public bool IsInitialized => _ready;

    /// <summary>
    /// Connects when the platform enables presence and the user allows it, and waits for Discord's
    /// READY until the token is cancelled; a cancelled wait leaves nothing connected.
    /// </summary>
    public async Task InitializeAsync(DiscordLauncherConfig config, bool userEnabled, CancellationToken ct = default)
    {
        TaskCompletionSource ready;
        lock (_gate)
        {
            _config = config;
            _userEnabled = userEnabled;
            if (_client is not null || !config.Enabled || !userEnabled || string.IsNullOrWhiteSpace(config.ApplicationId))
                return;

            // The launcher's own handler for discord-<id> links; the client library also has to
            // record a registration before it sends join secrets or subscribes to joins.
            ProtocolRegistrar.EnsureDiscordApplicationRegistered(config.ApplicationId);
            ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var client = new DiscordRpcClient(config.ApplicationId);
            if (!client.RegisterUriScheme(executable: Environment.ProcessPath))
                logger.Warn("Discord join links could not be registered; presence is shown without Join.");
            client.OnReady += (_, _) =>
            {
                _ready = true;
                ready.TrySetResult();
            };
            client.OnClose += (_, _) => _ready = false;
            client.OnJoin += OnJoin;
            client.OnError += (_, error) => logger.Warn("Discord: " + error.Message);
            client.Initialize();
            client.SynchronizeState();
            _client = client;
        }

        try
        {
            await ready.Task.WaitAsync(ct);
            lock (_gate)
            {
                if (_client is { HasRegisteredUriScheme: true })
                    _client.Subscribe(EventType.Join);
                Push();
            }
        }
        catch (OperationCanceledException)
        {
            Disconnect();
            throw;
        }
    }

    public Task SetBrowsingAsync(CancellationToken ct = default)
    {
        var game = LauncherProductProfile.Current.GameDisplayName;
        return SetAsync(new RichPresence
        {
            Details = $"Browsing {game} servers",
            State = "In the launcher",
            Timestamps = new Timestamps(_launcherStartedUtc),
            Assets = Assets(),
        });
    }

    /// <summary>Playing a server: its name and map, the party size and the server id as join secret.</summary>
    public Task SetPlayingAsync(ServerSummary server, DateTimeOffset startedAt, CancellationToken ct = default) =>
        SetAsync(new RichPresence
        {
            Details = $"Playing on {server.Name}",
            State = $"{server.Map} · {server.Region}",
            Timestamps = new Timestamps(startedAt.UtcDateTime),
            Assets = Assets(),
            Party = new Party { ID = server.Id, Size = Math.Max(1, server.Players), Max = Math.Max(1, server.MaxPlayers) },
            Secrets = new Secrets { JoinSecret = server.Id },
        });

    /// <summary>Turning presence off disconnects from Discord; turning it on shows the last presence again.</summary>
    public Task SetUserEnabledAsync(bool enabled)
    {
        lock (_gate)
        {
            _userEnabled = enabled;
            if (enabled)
                Push();
        }
        if (!enabled)
            Disconnect();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        Disconnect();
        return ValueTask.CompletedTask;
    }

    private Task SetAsync(RichPresence presence)
    {
        lock (_gate)
        {
            _presence = presence;
            Push();
        }
        return Task.CompletedTask;
    }

    private Assets? Assets() =>
        string.IsNullOrWhiteSpace(_config?.LargeImageKey)
            ? null
            : new Assets { LargeImageKey = _config.LargeImageKey, LargeImageText = LauncherProductProfile.Current.ProductName };

    private void Push()
    {
        if (!_ready || !_userEnabled || _presence is null || _client is not { } client)
            return;
        var presence = _presence;
        if (!client.HasRegisteredUriScheme && presence.HasSecrets())
            presence = presence.Clone().WithSecrets(null!);
        client.SetPresence(presence);
    }

    private void OnJoin(object sender, JoinMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.Secret))
            JoinRequested?.Invoke(message.Secret);
    }

    private void Disconnect()
    {
        DiscordRpcClient? client;
        lock (_gate)
        {
            client = _client;
            _client = null;
            _ready = false;
        }
        if (client is null)
            return;
        try
        {
            client.ClearPresence();
        }
        finally
        {
            client.Dispose();
        }
    }
}
