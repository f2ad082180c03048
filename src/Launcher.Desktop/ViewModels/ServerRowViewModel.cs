/*
 * Presents one server from a list as bindable display values for a desktop row. It wraps a
 * ServerSummary snapshot, and most properties are computed from it on each read. Favorite, ping
 * and refresh state are separate observable fields that the snapshot does not affect. ApplyServer
 * swaps in a newer snapshot and raises change notifications so bound views re-read the derived
 * values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Core.Models;

namespace Launcher.Desktop.ViewModels;

public partial class ServerRowViewModel : ObservableObject
{
    [ObservableProperty]
    private int? _pingMs;

    [ObservableProperty]
    private bool _isFavorite;

    [ObservableProperty]
    private bool _isRefreshing;

    /// <summary>
    /// Shows an ellipsis until SetPing supplies a result.
    /// </summary>
    [ObservableProperty]
    private string _pingDisplay = "…";

    public ServerRowViewModel(ServerSummary server, bool favorite = false)
    {
        Server = server;
        IsFavorite = favorite;
        PingDisplay = "…";
    }

    public ServerSummary Server { get; private set; }

    public string Id => Server.Id;

    public string GameId => Server.GameId;

    /// <summary>
    /// Only the two known ids get friendly names; any other id is shown as is.
    /// </summary>
    public string GameName => GameId switch
    {
        "dayz" => "DayZ",
        "arma3" => "Arma 3",
        _ => GameId
    };

    public string Name => Server.Name;

    public string Map => Server.Map;

    public string Region => Server.Region;

    public string Players => $"{Server.Players}/{Server.MaxPlayers}";

    public int ModCount => Server.ModCount;

    public bool Modded => Server.Modded;

    public bool Verified => Server.Verified;

    public string State => Server.State;

    /// <summary>
    /// Shows an em dash when the server has no endpoint, so the cell is never blank.
    /// </summary>
    public string EndpointDisplay =>
        Server.Endpoint is { } endpoint ? $"{endpoint.Host}:{endpoint.GamePort}" : "—";

    public string FavoriteGlyph => IsFavorite ? "★" : "";

    public string VerifiedLabel => Verified ? "Verified" : "Community";

    public string ModsLabel => BuildModsLabel(Server);

    public string MetaLine => $"{GameName} · {Map} · {Region}";

    /// <summary>
    /// Case-insensitive, so "ONLINE" and "Online" both count; any other state text is shown raw by
    /// OnlineLabel.
    /// </summary>
    public bool IsOnline => string.Equals(State, "online", StringComparison.OrdinalIgnoreCase);

    public string OnlineLabel => IsOnline ? "Online" : State;

    /// <summary>
    /// The computed properties have no backing fields, so each one must be announced by hand. A new
    /// property that reads Server needs a line here, or its bindings keep showing the old snapshot.
    /// </summary>
    public void ApplyServer(ServerSummary server)
    {
        Server = server;
        OnPropertyChanged(nameof(GameId));
        OnPropertyChanged(nameof(GameName));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Map));
        OnPropertyChanged(nameof(Region));
        OnPropertyChanged(nameof(Players));
        OnPropertyChanged(nameof(ModCount));
        OnPropertyChanged(nameof(Modded));
        OnPropertyChanged(nameof(Verified));
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(EndpointDisplay));
        OnPropertyChanged(nameof(VerifiedLabel));
        OnPropertyChanged(nameof(ModsLabel));
        OnPropertyChanged(nameof(MetaLine));
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(OnlineLabel));
    }

    /// <summary>
    /// Keeps the raw value and its text in step: 42 becomes "42 ms", and null becomes "—".
    /// </summary>
    public void SetPing(int? ms)
    {
        PingMs = ms;
        PingDisplay = ms is int value ? $"{value} ms" : "—";
    }

    /// <summary>
    /// FavoriteGlyph is computed from IsFavorite, so it is announced whenever the favorite flag
    /// changes.
    /// </summary>
    partial void OnIsFavoriteChanged(bool value)
    {
        OnPropertyChanged(nameof(FavoriteGlyph));
    }

    /// <summary>
    /// Example: ModCount 3 gives "3 mods". With ModCount 0, an unflagged server named "Chernarus
    /// PvE" still gives "Modded" through the name check.
    /// </summary>
    private static string BuildModsLabel(ServerSummary server)
    {
        if (server.ModCount > 0)
        {
            return $"{server.ModCount} mods";
        }

        return server.Modded || LooksModded(server.Name) ? "Modded" : "Vanilla";
    }

    /// <summary>
    /// Matches case-insensitive substrings anywhere in the name. A null, empty or whitespace name
    /// counts as not modded.
    /// </summary>
    private static bool LooksModded(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        return name.Contains("mod", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("loot", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("trader", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("stalker", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("pve", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("pvp", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("helis", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("boats", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("group", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("base", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("no bases", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("map", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("event", StringComparison.OrdinalIgnoreCase);
    }
}
