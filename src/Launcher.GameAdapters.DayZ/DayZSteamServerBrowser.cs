/*
 * Collects DayZ servers from the Steam server browser and turns them into a filtered catalogue.
 * QueryAsync opens a Steamworks session and runs one internet query per filter set from
 * BuildQueryFilterSets. It converts each responsive server through ToSummary and merges copies by
 * id with PreferSummary. The merged list goes through FilterFakeServers, which drops spoofed
 * populations and bot names, clamps counts, removes host farms and collapses duplicates in four
 * passes. RefreshAsync rechecks one known server by its query address, rebuilding its tags,
 * counts, login queue and mod count with the same tag parsing and official rule as the browser
 * path.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using Steamworks;
using Steamworks.Data;
using Launcher.Core.Models;
using Launcher.GameAdapters.DayZ;

namespace Launcher.GameAdapters.DayZ
{
    /// <summary>
    /// Every member is static and the only shared data are the constants and two compiled regexes,
    /// so calls need no particular order.
    /// </summary>
    public static class DayZSteamServerBrowser
    {
        /// <summary>Protocol "no live count" sentinel.</summary>
        public const int PlayerCountSentinel = 255;

        /// <summary>Highest believable maximum player count.</summary>
        public const int SanePlayerCeiling = 121;

        /// <summary>Advertised count at or above this is a broadcaster.</summary>
        public const int PopulationSpoofThreshold = 180;

        /// <summary>
        /// Needs a working Steamworks session and throws InvalidOperationException without one.
        /// After each filter set, progress reports the number of distinct servers so far and how
        /// many sets remain. Cancellation is checked between sets and inside each query.
        /// </summary>
        public static async Task<CompactServerCatalogue> QueryAsync(IProgress<(int Merged, int? Remaining)>? progress = null, CancellationToken ct = default)
        {
            using var steam = new DayZSteamworksSession();
            if (!steam.TryInitialize(out var error))
                throw new InvalidOperationException(error ?? "Steam is not available.");

            // 38 sets: the gamedir filter, an unfiltered query and one name_match per letter or
            // digit.
            var filterSets = BuildQueryFilterSets();
            var merged = new Dictionary<string, ServerSummary>(StringComparer.Ordinal);
            var completedSets = 0;
            foreach (var filters in filterSets)
            {
                ct.ThrowIfCancellationRequested();
                // The gamedir set and the empty set get 45 seconds; each name_match set gets 16.
                var serverQueryMaxSeconds = filters.Length == 0 || filters[0].Key == "gamedir" ? 45f : 16f;
                foreach (var server in await RunFilteredQueryAsync(filters, serverQueryMaxSeconds, ct))
                    merged[server.Id] = merged.TryGetValue(server.Id, out var left) ? PreferSummary(left, server) : server;
                completedSets++;
                // Example: after the first of 38 sets this reports (count, 37); the last report
                // carries 0.
                progress?.Report((merged.Count, filterSets.Count - completedSets));
            }
            // Fake, farm and duplicate filtering runs once over the whole merged list, so host
            // counts and duplicate groups see servers from every set.
            return ToCatalogue(FilterFakeServers(merged.Values.ToList()));
        }

        public static IReadOnlyList<(string Key, string Value)[]> BuildQueryFilterSets()
        {
            List<(string Key, string Value)[]> filterSets =
            [
                [("gamedir", "dayz")],
                []
            ];
            // Each character yields a '*c*' name pattern, such as '*a*', adding 36 sets after the
            // two broad ones.
            const string queryNameAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
            for (var i = 0; i < queryNameAlphabet.Length; i++)
                filterSets.Add([("name_match", $"*{queryNameAlphabet[i]}*")]);
            return filterSets;
        }

        private static async Task<List<ServerSummary>> RunFilteredQueryAsync((string Key, string Value)[] filters, float timeoutSeconds, CancellationToken ct)
        {
            using var query = new ServerList.Internet();
            foreach (var (key, value) in filters)
                query.AddFilter(key, value);
            // Cancelling the token stops the running query; the registration is disposed when the
            // method returns.
            using var registration = ct.Register(query.Cancel);
            await query.RunQueryAsync(timeoutSeconds);
            // A cancelled query throws here instead of returning its partial list.
            ct.ThrowIfCancellationRequested();
            var found = new List<ServerSummary>();
            // Only servers that answered are converted; ToSummary returns null for a wrong game
            // dir, a missing address, spoofed counts or a bot name.
            foreach (var server in query.Responsive)
                if (ToSummary(server) is { } summary) found.Add(summary);
            return found;
        }

        private static ServerSummary PreferSummary(ServerSummary left, ServerSummary right)
        {
            // A higher player count wins first, then more set tag bits, then the ordinal-lower id.
            // Merged copies share an id, so a full tie keeps left.
            if (left.Players != right.Players)
                return left.Players > right.Players ? left : right;
            var leftTagScore = System.Numerics.BitOperations.PopCount((uint)left.Tags);
            var rightTagScore = System.Numerics.BitOperations.PopCount((uint)right.Tags);
            if (leftTagScore != rightTagScore)
                return leftTagScore > rightTagScore ? left : right;
            return string.CompareOrdinal(left.Id, right.Id) <= 0 ? left : right;
        }

        public static CompactServerCatalogue FilterFakeServers(CompactServerCatalogue catalogue)
            => ToCatalogue(FilterFakeServers(catalogue.ToList()));

        public static IReadOnlyList<ServerSummary> FilterFakeServers(IReadOnlyList<ServerSummary> servers)
        {
            var sanitized = new List<ServerSummary>(servers.Count);
            foreach (var server in servers)
            {
                // The public overloads accept any list, so the population and name checks are
                // applied again here.
                if (IsSuspiciousPopulation(server.Players, server.MaxPlayers))
                    continue;
                if (IsBotServer(server.Name, server.Players))
                    continue;

                // Example: 30 players with max 255 passes the spoof check, then becomes 30/60.
                var (players, maxPlayers) = SanitizePlayerCounts(server.Players, server.MaxPlayers, 60);
                sanitized.Add(server with { Players = players, MaxPlayers = maxPlayers });
            }

            // Host farms are counted before duplicates collapse, so duplicate listings on one host
            // count toward the farm limit of eight.
            return CollapseDuplicates(DropHostFarms(sanitized));
        }

        /// <summary>A reported population that cannot be trusted.</summary>
        public static bool IsSuspiciousPopulation(int players, int maxPlayers)
            => IsSpoofedPopulation(players, maxPlayers);

        /// <summary>
        /// True when the name repeats a promotional keyword, or when a server with at least 40 players
        /// carries a known bot-server spam pattern in its name.
        /// </summary>
        public static bool IsBotServer(string? name, int players)
        {
            // Empty or whitespace names are never treated as bots.
            if (string.IsNullOrWhiteSpace(name))
                return false;
            if (HasRepeatedPromotionalKeyword(name))
                return true;
            // Below 40 players the spam pattern is ignored; a repeated keyword applies at any
            // count.
            return players >= 40 && SpamBotName.IsMatch(name);
        }

        private static bool HasRepeatedPromotionalKeyword(string name)
        {
            // Keywords compare case-insensitively. Example: 'PVP FPS pvp' returns true, while
            // 'Loot+ loot' returns false because the pattern skips a keyword followed by '+'.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Text.RegularExpressions.Match match in PromotionalKeyword.Matches(name))
                if (!seen.Add(match.Groups["keyword"].Value))
                    return true;
            return false;
        }

        public static bool TryParseSteamId(string id, out string host, out int queryPort)
        {
            host = "";
            queryPort = 0;
            // Accepts only the 'steam:host:port' form that ToSummary builds.
            if (!id.StartsWith("steam:", StringComparison.Ordinal))
                return false;
            // Splitting on every colon means a host that itself contains colons gives more than
            // three parts and returns false here.
            var parts = id.Split(':');
            if (parts.Length != 3 || !int.TryParse(parts[2], out queryPort))
                return false;
            host = parts[1];
            // An empty host, as in 'steam::27016', or a zero or negative port returns false even
            // though parsing succeeded.
            return host.Length > 0 && queryPort > 0;
        }

        public static async Task<IReadOnlyList<ModReference>> ReadModsAsync(string host, int queryPort, CancellationToken ct = default)
            => DayZWorkshopMods.Read(await DayZSteamRules.QueryBodyAsync(host, queryPort, ct));

        public static async Task<ServerSummary> RefreshAsync(ServerSummary current, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(current);
            // Tries the id first and then the stored endpoint; a summary with neither cannot be
            // rechecked.
            if (!TryResolveQueryTarget(current, out var host, out var queryPort))
                throw new InvalidOperationException("This server has no Steam query address to recheck.");

            // Called outside the try, so a failed info query fails the whole refresh.
            var info = await DayZSteamInfo.QueryAsync(host, queryPort, ct);
            var refreshed = false;
            IReadOnlyList<ModReference> mods = [];
            try
            {
                mods = await ReadModsAsync(host, queryPort, ct);
                // Only a rules answer that was read replaces the catalogue's mod values.
                refreshed = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The endpoint refused the rules query. ModCount and Modded below keep the catalogue's values.
            }

            var tags = ParseTags(info.Tags);
            var passworded = info.Passworded;
            var secure = info.Secure;
            // Same official rule as ToSummary: secured, no password, BattlEye, and none of the
            // external, private hive, file patching or mod tags.
            var official = secure && !passworded && tags.BattlEye && !tags.External && !tags.PrivateHive && !tags.AllowedFilePatching && !tags.Mod;
            // Passworded and Secured are set independently, so a passworded secured server carries
            // both bits while official stays false.
            var catalogueTags = DayZServerTags.SteamBrowser;
            if (tags.External) catalogueTags |= DayZServerTags.IsExternal;
            if (tags.BattlEye) catalogueTags |= DayZServerTags.IsBattlEye;
            if (passworded) catalogueTags |= DayZServerTags.Passworded;
            if (tags.NoThirdPerson) catalogueTags |= DayZServerTags.No3rdPerson;
            if (secure) catalogueTags |= DayZServerTags.Secured;
            if (tags.PrivateHive) catalogueTags |= DayZServerTags.PrivateHive;
            if (tags.AllowedFilePatching) catalogueTags |= DayZServerTags.AllowedFilePatching;
            // Counts are clamped as in FilterFakeServers; for example, 255/255 becomes 0/60.
            var (safePlayers, safeMax) = SanitizePlayerCounts(info.Players, info.MaxPlayers, 60);

            // Without a game port in the answer the known one is used, never the query port.
            var port = info.GamePort > 0 ? info.GamePort : current.Endpoint?.GamePort ?? 0;
            if (port <= 0)
                throw new InvalidOperationException("The server did not return a game port.");

            var endpoint = new ServerEndpoint(host, port, queryPort);
            // A non-blank id is kept unchanged, so a refreshed summary keeps the key used by the
            // merge and duplicate passes.
            var id = string.IsNullOrWhiteSpace(current.Id) ? $"steam:{host}:{queryPort}" : current.Id;

            // With a rules answer, the mod count and modded both follow the mod list, so zero mods
            // clears modded even when the mod tag is set. Without one, the mod tag or the old flag
            // keeps modded true.
            var modCount = refreshed ? mods.Count : current.ModCount;
            var modded = refreshed ? mods.Count > 0 : tags.Mod || current.Modded;
            // A blank name or map from the server keeps the current value. The region is always
            // carried over and the status is always 'online'.
            return new ServerSummary(id, string.IsNullOrWhiteSpace(info.Name) ? current.Name : info.Name.Trim(), "online", current.Region, string.IsNullOrWhiteSpace(info.Map) ? current.Map : info.Map, safePlayers, safeMax, endpoint, official, modded, modCount, string.IsNullOrWhiteSpace(current.GameId) ? "dayz" : current.GameId, catalogueTags, tags.LoginQueue);
        }

        public static bool TryResolveQueryTarget(ServerSummary server, out string host, out int queryPort)
        {
            if (TryParseSteamId(server.Id, out host, out queryPort))
                return true;
            // Fallback for ids in another form: the trimmed endpoint host and its query port,
            // which must both be present.
            host = server.Endpoint?.Host?.Trim() ?? "";
            queryPort = server.Endpoint?.QueryPort ?? 0;
            return host.Length > 0 && queryPort > 0;
        }

        /// <summary>
        /// Maps (secure, passworded, comma-joined tags) onto the official and modded flags.
        /// Official means BattlEye without the external, private hive, file patching or mod tags;
        /// the result is true for official or external servers.
        /// </summary>
        public static bool IsPublicDayZServer(bool secure, bool passworded, string? tagString,
            out bool official, out bool modded)
        {
            official = false;
            modded = false;
            // A server that is not secured, or is passworded, returns false with both flags false
            // before any tag is read.
            if (!secure || passworded)
                return false;

            var battlEye = false;
            var external = false;
            var privateHive = false;
            var filePatching = false;
            // Unknown tags are ignored, and matching is case-insensitive after trimming, so '
            // BattlEye ' counts.
            if (!string.IsNullOrEmpty(tagString))
                foreach (var raw in tagString.Split(','))
                {
                    var tag = raw.Trim();
                    if (tag.Length == 0) continue;
                    if (tag.Equals("battleye", StringComparison.OrdinalIgnoreCase)) battlEye = true;
                    else if (tag.Equals("external", StringComparison.OrdinalIgnoreCase)) external = true;
                    else if (tag.Equals("privHive", StringComparison.OrdinalIgnoreCase)) privateHive = true;
                    else if (tag.Equals("mod", StringComparison.OrdinalIgnoreCase)) modded = true;
                    else if (tag.Equals("allowedFilePatching", StringComparison.OrdinalIgnoreCase)) filePatching = true;
                }

            official = battlEye && !external && !privateHive && !filePatching && !modded;
            // Example: a secured server without a password whose tags are 'battleye,external'
            // gives official false and returns true. With 'battleye,mod' it gives official false,
            // modded true and returns false.
            return official || external;
        }

        /// <summary>
        /// True when a reported population cannot be a real server: the protocol's
        /// "no live count" sentinel, a count at or past <see cref="PopulationSpoofThreshold"/>,
        /// or a max past <see cref="SanePlayerCeiling"/>.
        /// </summary>
        public static bool IsSpoofedPopulation(int players, int maxPlayers)
        {
            // Example: 180/60 and 255/60 are spoofed, 40/255 is not, and 40/122 is.
            if (players == PlayerCountSentinel || players >= PopulationSpoofThreshold)
                return true;
            if (maxPlayers != PlayerCountSentinel && maxPlayers > SanePlayerCeiling)
                return true;
            return false;
        }

        /// <summary>
        /// Substitutes sentinel/invalid counts (255, 200 and over, negatives, zero max) with fallbacks so a broadcaster's
        /// fake 255/255 never reaches the catalog as a full server.
        /// </summary>
        public static (int Players, int MaxPlayers) SanitizePlayerCounts(int players, int maxPlayers, int fallbackMax = 60)
        {
            // A sentinel max falls back to the fallback ceiling, then clamps the pair together, so a fabricated
            // players count can never outrank the substituted denominator (e.g. 255/255 -> 0/60, not 60/60).
            var safeMax = maxPlayers > 0 ? maxPlayers : fallbackMax;
            // Negative players become 0.
            var safePlayers = players > 0 ? players : 0;
            // A sentinel or 200+ max falls back; a zero or negative max was already replaced
            // above.
            if (safeMax == PlayerCountSentinel || safeMax >= 200)
                safeMax = fallbackMax;
            if (safePlayers == PlayerCountSentinel || safePlayers >= 200)
                safePlayers = 0;
            if (safeMax < 1)
                safeMax = fallbackMax;
            // Example: 90/60 becomes 60/60.
            if (safePlayers > safeMax)
                safePlayers = safeMax;
            return (safePlayers, safeMax);
        }

        /// <summary>
        /// Advertiser names compare in this normal form: pipe-separated taglines dropped, case folded, non-alphanumerics collapsed to single spaces.
        /// </summary>
        public static string NormalizeServerName(string name)
        {
            // Only the text before the first '|' is kept. Example: '  My-Server!! | EU' becomes
            // 'my server'.
            var main = name.Split('|', 2)[0].Trim().ToLowerInvariant();
            var chars = new char[main.Length];
            var count = 0;
            var pendingSpace = false;
            // Non-ASCII letters count as separators, and leading or trailing separators add no
            // space. A name with no ASCII letters or digits becomes empty.
            foreach (var ch in main)
                if (char.IsAsciiLetterOrDigit(ch))
                {
                    if (pendingSpace && count > 0) chars[count++] = ' ';
                    chars[count++] = ch;
                    pendingSpace = false;
                }
                else
                    pendingSpace = true;

            return new string(chars, 0, count);
        }

        private static ServerSummary? ToSummary(ServerInfo server)
        {
            // Servers without an address are skipped.
            if (server.Address is null)
                return null;
            // An empty game dir is accepted; any other must contain 'dayz' in any case.
            if (!string.IsNullOrEmpty(server.GameDir)
                && !server.GameDir.Contains("dayz", StringComparison.OrdinalIgnoreCase))
                return null;

            var host = server.Address.ToString();
            // The connect port falls back to the query port, while the id always uses the query
            // port so that TryParseSteamId can read it back.
            var port = server.ConnectionPort > 0 ? server.ConnectionPort : server.QueryPort;
            // A blank name becomes 'host:port' and still goes through the bot check.
            var name = string.IsNullOrWhiteSpace(server.Name) ? $"{host}:{port}" : server.Name.Trim();
            if (IsSuspiciousPopulation(server.Players, server.MaxPlayers) || IsBotServer(name, server.Players))
                return null;

            var tags = ParseTags(server.TagString);
            // Here secure already excludes passworded servers, and the official rule below depends
            // on that.
            var secure = server.Secure && !server.Passworded;
            var official = secure && tags.BattlEye && !tags.External && !tags.PrivateHive
                && !tags.AllowedFilePatching && !tags.Mod;
            var catalogueTags = DayZServerTags.SteamBrowser;
            if (tags.External) catalogueTags |= DayZServerTags.IsExternal;
            if (tags.BattlEye) catalogueTags |= DayZServerTags.IsBattlEye;
            if (server.Passworded) catalogueTags |= DayZServerTags.Passworded;
            if (tags.NoThirdPerson) catalogueTags |= DayZServerTags.No3rdPerson;
            // The Secured bit follows the raw flag, so a passworded secured server still gets it.
            if (server.Secure) catalogueTags |= DayZServerTags.Secured;
            if (tags.PrivateHive) catalogueTags |= DayZServerTags.PrivateHive;
            if (tags.AllowedFilePatching) catalogueTags |= DayZServerTags.AllowedFilePatching;
            var (safePlayers, safeMax) = SanitizePlayerCounts(server.Players, server.MaxPlayers, 60);

            // ModCount starts at 0 because the browser answer carries no mod list; RefreshAsync
            // fills it from the rules query.
            return new ServerSummary(
                Id: $"steam:{host}:{server.QueryPort}",
                Name: name,
                Status: "online",
                Region: "",
                Map: string.IsNullOrWhiteSpace(server.Map) ? "" : server.Map,
                Players: safePlayers,
                MaxPlayers: safeMax,
                Endpoint: new ServerEndpoint(host, port, server.QueryPort),
                Official: official,
                Modded: tags.Mod,
                ModCount: 0,
                GameId: "dayz",
                Tags: catalogueTags,
                LoginQueue: tags.LoginQueue);
        }

        private static ParsedTags ParseTags(string? tagString)
        {
            bool battlEye = false, external = false, privateHive = false, mod = false, allowedFilePatching = false, noThirdPerson = false;
            int? loginQueue = null;
            // Unknown tags are ignored, and when several lqs tags appear, the last valid one wins.
            if (!string.IsNullOrEmpty(tagString))
                foreach (var raw in tagString.Split(','))
                {
                    var tag = raw.Trim();
                    if (tag.Length == 0) continue;

                    if (tag.Equals("battleye", StringComparison.OrdinalIgnoreCase)) battlEye = true;
                    else if (tag.Equals("external", StringComparison.OrdinalIgnoreCase)) external = true;
                    else if (tag.Equals("privHive", StringComparison.OrdinalIgnoreCase)) privateHive = true;
                    else if (tag.Equals("mod", StringComparison.OrdinalIgnoreCase)) mod = true;
                    else if (tag.Equals("allowedFilePatching", StringComparison.OrdinalIgnoreCase)) allowedFilePatching = true;
                    else if (tag.Equals("no3rd", StringComparison.OrdinalIgnoreCase)) noThirdPerson = true;
                    else if (TryParseLoginQueue(tag, out var queued)) loginQueue = queued;
                }
            return new(battlEye, external, privateHive, mod, allowedFilePatching, noThirdPerson, loginQueue);
        }

        /// <summary>
        /// Parses the advertised login queue from a DayZ tag (`lqs55` → 55): `lqs` plus
        /// one to four digits.
        /// </summary>
        public static bool TryParseLoginQueue(string tag, out int queued)
        {
            queued = 0;
            // A length of 4 to 7 allows 'lqs' plus one to four characters, so 'lqs' alone and
            // 'lqs12345' fail.
            if (tag.Length is < 4 or > 7
                || !tag.StartsWith("lqs", StringComparison.OrdinalIgnoreCase))
                return false;

            var digits = tag.AsSpan(3);
            // Only ASCII digits pass, so signs, spaces and non-ASCII digits are rejected. Example:
            // 'LQS0055' gives 55.
            foreach (var ch in digits)
                if (ch is < '0' or > '9') return false;

            return int.TryParse(digits, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out queued);
        }

        /// <summary>
        /// LoginQueue stays null when no lqs tag parsed.
        /// </summary>
        private readonly record struct ParsedTags(bool BattlEye, bool External, bool PrivateHive, bool Mod, bool AllowedFilePatching, bool NoThirdPerson, int? LoginQueue = null);

        private static CompactServerCatalogue ToCatalogue(IReadOnlyList<ServerSummary> servers)
        {
            // Sized to the list and trimmed after every server has been added through AddOrUpdate.
            var catalogue = new CompactServerCatalogue(servers.Count);
            foreach (var server in servers)
                catalogue.AddOrUpdate(server);
            catalogue.TrimExcess();
            return catalogue;
        }

        private static List<ServerSummary> DropHostFarms(List<ServerSummary> servers)
        {
            // Hosts compare trimmed and case-insensitively; servers without an endpoint are
            // neither counted nor dropped.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var server in servers)
                if (server.Endpoint is not null)
                {
                    var host = server.Endpoint.Host.Trim();
                    counts[host] = counts.GetValueOrDefault(host) + 1;
                }

            // A host with eight or more listings keeps only those with players. For example, ten
            // empty listings on one address all go, while a host with seven stays whole.
            return [.. servers.Where(server => server.Endpoint is null
                || counts.GetValueOrDefault(server.Endpoint.Host.Trim()) < 8
                || server.Players > 0)];
        }

        private static List<ServerSummary> CollapseDuplicates(List<ServerSummary> servers)
        {
            // Ids dropped in one pass are excluded from later passes, so each pass groups only
            // survivors.
            var dropped = new HashSet<string>(StringComparer.Ordinal);

            // Passes run in this order: same host and game port; same host and query port, or game
            // port when there is none; same trimmed name on any host; then same host and
            // normalized name with game ports within 10.
            DropLosers(servers, dropped, server => EndpointKey(server, server.Endpoint!.GamePort), false);
            DropLosers(servers, dropped, server => EndpointKey(server, server.Endpoint!.QueryPort ?? server.Endpoint.GamePort), false);
            DropLosers(servers, dropped, server => server.Name.Trim(), false);
            DropLosers(servers, dropped, server => $"{Host(server)}|{NormalizeServerName(server.Name)}", requireClosePorts: true);

            // Survivors keep their original order.
            return servers.Where(server => !dropped.Contains(server.Id)).ToList();
        }

        private static string EndpointKey(ServerSummary server, int port) => $"{Host(server)}:{port}";

        /// <summary>
        /// Callers use it only on servers that have an endpoint.
        /// </summary>
        private static string Host(ServerSummary server) => server.Endpoint!.Host.Trim().ToLowerInvariant();

        // Promotional words that count toward a repeated-keyword name; a negated form (no/non/anti) does not count.
        private static readonly System.Text.RegularExpressions.Regex PromotionalKeyword = new(
            @"(?<!\b(?:no|non|anti)[\s-]?)\b(?<keyword>fps|loot|pvp|survival)\b(?!\+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches 'bot' or 'bots' as whole words plus fixed phrases, case-insensitively; used only
        /// from IsBotServer.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SpamBotName = new(
            @"\bbots?\b|x10 loot|x20 loot|guns\+\+|safe haven|loot\+\+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Compiled);

        private static void DropLosers(List<ServerSummary> servers, HashSet<string> dropped, Func<ServerSummary, string> key, bool requireClosePorts)
        {
            // Servers without an endpoint are filtered out before the key runs, so the key's
            // endpoint access sees only summaries that have one.
            foreach (var group in servers.Where(server => server.Endpoint is not null && !dropped.Contains(server.Id)).GroupBy(key, StringComparer.OrdinalIgnoreCase))
            {
                var group2 = group.ToList();
                if (group2.Count < 2)
                    continue;
                if (requireClosePorts)
                {
                    var ports = group2.Select(s => s.Endpoint!.GamePort).ToList();
                    // Example: ports 2302 and 2315 differ by 13, so that group is left alone,
                    // while 2302 and 2312 collapse.
                    if (ports.Max() - ports.Min() > 10)
                        continue;
                }
                // The copy with the most players, then the most tags, then the lowest id stays.
                var keeper = group2.OrderByDescending(server => server.Players).ThenByDescending(server => System.Numerics.BitOperations.PopCount((uint)server.Tags)).ThenBy(server => server.Id, StringComparer.Ordinal).First();
                // Every other member of the group is marked, not just one.
                foreach (var server in group2)
                    if (!string.Equals(server.Id, keeper.Id, StringComparison.Ordinal))
                        dropped.Add(server.Id);
            }
        }
    }
}
