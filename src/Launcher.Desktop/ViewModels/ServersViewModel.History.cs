/*
 * Fills the Servers page's detail panels for the selected server: the seven-day player history
 * graph, the changes since the last recorded visit, and the server intelligence windows fetched
 * from the API. Each Apply method either sets every label it owns or falls back to its Reset
 * method. The intelligence refresh cancels any earlier request and drops results for a server that
 * is no longer selected. The chosen chart range is kept in _serverIntelligenceRange and applied
 * through UpdateIntelligenceRange. The static helpers format byte counts, player counts and ages
 * for the labels.
 */
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Models;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel
{
    private void ApplyHistory(ServerHistory? history, ServerRowViewModel row)
    {
        // With no history, or no samples in the last seven days, the panel is cleared. The row's
        // live player count is still shown.
        if (history is null || history.Last7Days.SampleCount == 0)
        {
            ResetHistory();
            ServerHistoryCurrentPlayersLabel = row.Players;
            return;
        }

        HasServerHistory = true;
        var day = history.Last24Hours;
        var week = history.Last7Days;
        // Offline points count as zero players, so outages show as drops in the graph rather than
        // as gaps.
        var sampledPlayers = BuildGraphValues(history.Points.Select(point => point.Online ? point.Players : 0));
        // The scale never goes below the server's slot count, and a higher sample raises it. For
        // example, MaxPlayers 60 with a sampled peak of 72 gives a top label of 72 and a middle of
        // 36. An all-zero history on a 60-slot server gives 60 and 30.
        var graphMax = Math.Max(1, sampledPlayers.Count == 0 ? row.Server.MaxPlayers : sampledPlayers.Max());
        var scaleMax = Math.Max(row.Server.MaxPlayers, graphMax);
        // The busiest hour arrives as a UTC hour of day. It is placed on today's UTC date and then
        // converted to local time, so hour 18 in a UTC+2 zone shows as 20:00.
        var busiestHour = week.BusiestHourUtc is { } hour
            ? DateTime.UtcNow.Date.AddHours(hour).ToLocalTime().ToString("HH:mm")
            : null;

        ServerHistoryCurrentPlayersLabel = row.Players;
        ServerHistoryAverage24hLabel = FormatPlayers(day.AveragePlayers);
        ServerHistoryPeak24hLabel = FormatPlayers(day.PeakPlayers);
        ServerHistoryAvailability7dLabel = week.AvailabilityPercent is { } availability
            ? $"{availability:0.#}%"
            : "—";
        ServerHistoryBusiestHourLabel = busiestHour is null ? "—" : $"around {busiestHour}";
        ServerHistoryGraphTopLabel = scaleMax.ToString();
        ServerHistoryGraphMiddleLabel = Math.Round(scaleMax / 2.0).ToString("0");
        ServerHistoryGraphBottomLabel = "0";
        ServerHistoryGraphLeftLabel = "7d ago";
        ServerHistoryGraphRightLabel = "Now";
        // The view receives the sparkline as comma-separated player counts.
        ServerHistorySparkline = string.Join(",", sampledPlayers);
        ServerHistorySummary =
            day.SampleCount > 0
                ? $"24h average {FormatPlayers(day.AveragePlayers)} players · peak {FormatPlayers(day.PeakPlayers)}"
                : "No samples in the last 24 hours";
        var availabilityText = week.AvailabilityPercent is { } percent
            ? $"{percent:0.#}% availability"
            : "availability unknown";
        var peakText = busiestHour is null ? "peak hour unknown" : $"usually busiest around {busiestHour}";
        ServerHistorySubline = $"7d {availabilityText} · {peakText}";

        // Only the last entry of CapacityChanges is shown.
        var lastChange = history.CapacityChanges.LastOrDefault();
        CapacityChangeLabel = lastChange is null
            ? "No recent capacity change detected."
            : $"Capacity changed {lastChange.From} → {lastChange.To} · {FormatAge(lastChange.At)}";
    }

    private void ApplyChanges(
        ServerSummary current,
        ServerVisitSnapshot? previous,
        WorkshopModPlan currentPlan)
    {
        // The list is rebuilt on every call. Without a visit snapshot there is nothing to compare
        // against, so a hint is shown instead.
        ServerChanges.Clear();
        if (previous is null)
        {
            HasVisitBaseline = false;
            ServerChangesSummary = "Changes will appear after your first successful join.";
            return;
        }

        HasVisitBaseline = true;
        ServerChangesSummary = $"Since you played {FormatAge(previous.RecordedAt)}";

        if (!string.Equals(previous.Name, current.Name, StringComparison.Ordinal))
            ServerChanges.Add($"Server name changed: {previous.Name} → {current.Name}");

        // Map names are compared ignoring case, while server names must match exactly, so a map
        // rename that only changes letter case is not listed.
        if (!string.Equals(previous.Map, current.Map, StringComparison.OrdinalIgnoreCase))
            ServerChanges.Add($"Map changed: {previous.Map} → {current.Map}");

        if (previous.MaxPlayers != current.MaxPlayers)
            ServerChanges.Add($"Max players changed: {previous.MaxPlayers} → {current.MaxPlayers}");

        var beforeMods = previous.WorkshopModIds.ToHashSet(StringComparer.Ordinal);
        // Required mods leave out client-only entries and blank or "0" ids, and ids are compared
        // ordinally. For example, {A, B} before and {B, C, D} now give "+2 required mods" and "−1
        // required mod".
        var afterMods = currentPlan.Items
            .Where(item => item.State != WorkshopModPlanState.ClientOnly)
            .Select(item => item.WorkshopId)
            .Where(id => !string.IsNullOrWhiteSpace(id) && id != "0")
            .ToHashSet(StringComparer.Ordinal);

        var added = afterMods.Except(beforeMods).Count();
        var removed = beforeMods.Except(afterMods).Count();
        if (added > 0)
            ServerChanges.Add($"+{added} required mod{(added == 1 ? string.Empty : "s")}");
        if (removed > 0)
            ServerChanges.Add($"−{removed} required mod{(removed == 1 ? string.Empty : "s")}");
        // The fallback line is added only when none of the comparisons above produced an entry.
        if (ServerChanges.Count == 0)
            ServerChanges.Add("No server or mod changes detected.");
    }

    private void ResetSelectionExperience()
    {
        // Clearing the cached preflight and its server id makes the next PrepareAndLaunch call
        // refresh readiness before joining.
        _currentPreflight = null;
        _preflightServerId = null;
        IsPreflightLoading = false;
        HasPreflight = false;
        CanPrepareAndLaunch = false;
        PreflightSummary = "Select a server to check readiness.";
        HasModPlan = false;
        HasVisitBaseline = false;
        PreflightChecks.Clear();
        PlannedMods.Clear();
        ServerChanges.Clear();
        LaunchButtonLabel = "Join";
        ResetHistory();
    }

    private void ResetHistory()
    {
        HasServerHistory = false;
        ServerHistorySummary = "No history collected yet.";
        ServerHistorySubline = "";
        ServerHistorySparkline = "";
        ServerHistoryCurrentPlayersLabel = "—";
        ServerHistoryAverage24hLabel = "—";
        ServerHistoryPeak24hLabel = "—";
        ServerHistoryAvailability7dLabel = "—";
        ServerHistoryBusiestHourLabel = "—";
        ServerHistoryGraphTopLabel = "—";
        ServerHistoryGraphMiddleLabel = "—";
        ServerHistoryGraphBottomLabel = "0";
        ServerHistoryGraphLeftLabel = "Oldest";
        ServerHistoryGraphRightLabel = "Now";
        CapacityChangeLabel = "";
    }

    /// <summary>
    /// Returns an empty string when nothing is missing or outdated. Otherwise it returns text such
    /// as "3 missing · 1 need update".
    /// </summary>
    private static string BuildPreparationDetail(WorkshopModPlan plan)
    {
        var segments = new List<string>();
        if (plan.MissingCount > 0) segments.Add($"{plan.MissingCount} missing");
        if (plan.UpdateCount > 0) segments.Add($"{plan.UpdateCount} need update");
        return string.Join(" · ", segments);
    }

    private static string FormatAvailableDisk(long? bytes)
        => bytes is { } available ? FormatBytes(available) + " free on the Workshop drive" : "Free space could not be determined";

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB, and prints at most
    /// one decimal. For example, 1536 gives "1.5 KB" and 3,221,225,472 gives "3 GB". Values below
    /// 1024, including negative ones, print as plain bytes.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = -1;
        do
        {
            value /= 1024;
            unit++;
        }
        while (value >= 1024 && unit < units.Length - 1);

        return $"{value:0.#} {units[unit]}";
    }

    private static string FormatPlayers(int? value) => value?.ToString() ?? "—";
    /// <summary>
    /// Math.Round uses banker's rounding here, so an average of 12.5 shows as 12. A null value
    /// shows as a dash.
    /// </summary>
    private static string FormatPlayers(double? value) => value is { } number
        ? Math.Round(number).ToString("0")
        : "—";

    private static string FormatAge(DateTimeOffset timestamp)
    {
        // Each unit is truncated with a floor of one, so 90 seconds reads "1m ago" and 26 hours
        // reads "1d ago". Thirty days or more switch to a local date. A future timestamp gives a
        // negative delta and reads "just now".
        var delta = DateTimeOffset.UtcNow - timestamp;
        if (delta.TotalMinutes < 1) return "just now";
        if (delta.TotalHours < 1) return $"{Math.Max(1, (int)delta.TotalMinutes)}m ago";
        if (delta.TotalDays < 1) return $"{Math.Max(1, (int)delta.TotalHours)}h ago";
        if (delta.TotalDays < 30) return $"{Math.Max(1, (int)delta.TotalDays)}d ago";
        return timestamp.ToLocalTime().ToString("d MMM yyyy");
    }

    /// <summary>
    /// Keeps the graph compact and readable: long histories are thinned out
    /// and only the most recent 48 values are kept.
    /// </summary>
    private static List<int> BuildGraphValues(IEnumerable<int> values)
    {
        var source = values.ToList();
        if (source.Count == 0) return [];
        // Long series keep every stride-th value plus the newest one. For example, 200 values give
        // a stride of 5, keeping indices 0, 5, …, 195 and 199, which is 41 values. Because the
        // stride is rounded up, at most 48 strided indices plus the last remain, and TakeLast
        // drops only the oldest value when the total reaches 49.
        var stride = source.Count > 48 ? (int)Math.Ceiling(source.Count / 48.0) : 1;
        return source
            .Where((_, index) => index % stride == 0 || index == source.Count - 1)
            .TakeLast(48)
            .ToList();
    }

    public async Task RefreshServerIntelligenceAsync()
    {
        // Cancelling the previous request means its late result is ignored. The 20-second timeout
        // also cancels this request. Either cancellation is swallowed below and leaves the panel
        // unchanged.
        _serverIntelligenceCts?.Cancel();
        _serverIntelligenceCts?.Dispose();
        _serverIntelligenceCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var ct = _serverIntelligenceCts.Token;
        var serverId = SelectedServer?.Id;

        if (string.IsNullOrWhiteSpace(serverId))
        {
            ResetServerIntelligence();
            return;
        }

        try
        {
            var intelligence = await _api.GetServerIntelligenceAsync(serverId, ct);
            // The selection can change during the await, so results for a server that is no longer
            // selected are dropped.
            if (ct.IsCancellationRequested || SelectedServer?.Id != serverId)
                return;

            ApplyServerIntelligence(intelligence);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure for a server the user has already moved away from is ignored, so it does
            // not clear the newer server's panel.
            if (SelectedServer?.Id != serverId)
                return;

            _logger.Warn($"Could not load server intelligence for {serverId}: {ex.Message}");
            ResetServerIntelligence();
        }
    }

    [RelayCommand]
    private void SetIntelligenceRange(string range)
    {
        if (_serverIntelligence is null)
            return;

        // Any unrecognised range falls back to 24h. The command does nothing until intelligence
        // has been loaded.
        _serverIntelligenceRange = range switch
        {
            "7d" => "7d",
            "30d" => "30d",
            _ => "24h"
        };
        UpdateIntelligenceRange();
    }

    private void ApplyServerIntelligence(ServerIntelligence? intelligence)
    {
        _serverIntelligence = intelligence;
        // The 30-day window decides whether there is anything to show. With no samples in it, the
        // panel is reset.
        if (intelligence is null || intelligence.Last30Days.SampleCount == 0)
        {
            ResetServerIntelligence();
            return;
        }

        HasServerIntelligence = true;
        Intelligence24HourSummary = WindowSummary("24h", intelligence.Last24Hours);
        Intelligence7DaySummary = WindowSummary("7d", intelligence.Last7Days);
        Intelligence30DaySummary = WindowSummary("30d", intelligence.Last30Days);
        IntelligenceCurrentSummary = intelligence.Current.Trend switch
        {
            "rising" => "Population rising",
            "falling" => "Population falling",
            "steady" => "Population steady",
            _ => "Trend needs more samples"
        };
        IntelligenceTypicalSummary = BuildTypicalSummary(intelligence.Current);
        IntelligenceTrackingSummary = intelligence.CollectedSince is { } collectedSince
            ? $"Tracking since {collectedSince.ToLocalTime():d MMM yyyy HH:mm}"
            : "History collection has just started";
        UpdateIntelligenceRange();
    }

    private void UpdateIntelligenceRange()
    {
        if (_serverIntelligence is null)
        {
            IntelligenceChartPoints = [];
            return;
        }

        // Exactly one of the three flags is true, matching the chart points chosen below.
        IsIntelligence24Hours = _serverIntelligenceRange == "24h";
        IsIntelligence7Days = _serverIntelligenceRange == "7d";
        IsIntelligence30Days = _serverIntelligenceRange == "30d";
        IntelligenceChartPoints = _serverIntelligenceRange switch
        {
            "7d" => _serverIntelligence.Last7DayPoints,
            "30d" => _serverIntelligence.Last30DayPoints,
            _ => _serverIntelligence.Last24HourPoints
        };
    }

    private void ResetServerIntelligence()
    {
        // Resetting also returns the range selection to 24h for the next server.
        _serverIntelligence = null;
        HasServerIntelligence = false;
        Intelligence24HourSummary = "";
        Intelligence7DaySummary = "";
        Intelligence30DaySummary = "";
        IntelligenceCurrentSummary = "";
        IntelligenceTypicalSummary = "";
        IntelligenceTrackingSummary = "";
        IntelligenceChartPoints = [];
        _serverIntelligenceRange = "24h";
        IsIntelligence24Hours = true;
        IsIntelligence7Days = false;
        IsIntelligence30Days = false;
    }

    private static string WindowSummary(string label, ServerIntelligenceWindow window)
    {
        // A window with samples produces text such as "7d · 12.3 avg · 40 peak · 97.5% online".
        // Each missing value is shown as unknown.
        if (window.SampleCount == 0)
            return $"{label} · collecting data";

        var avg = window.AveragePlayers is { } average ? $"{average:0.#} avg" : "avg unknown";
        var peak = window.PeakPlayers is { } peakValue ? $"{peakValue} peak" : "peak unknown";
        var availability = window.AvailabilityPercent is { } value ? $"{value:0.#}% online" : "availability unknown";
        return $"{label} · {avg} · {peak} · {availability}";
    }

    private static string BuildTypicalSummary(ServerIntelligenceCurrent current)
    {
        if (current.TypicalPlayersThisHour is not { } typical)
            return "Typical population at this hour is not known yet.";

        // A missing delta counts as zero, and a difference of one player or less reads as usual.
        // For example, a typical 20 with a delta of −4.5 gives "4.5 below the usual 20 at this
        // hour."
        var delta = current.DeltaFromTypical ?? 0;
        if (Math.Abs(delta) <= 1)
            return $"Near the usual {typical:0.#} players at this hour.";

        var direction = delta > 0 ? "above" : "below";
        return $"{Math.Abs(delta):0.#} {direction} the usual {typical:0.#} at this hour.";
    }
}
