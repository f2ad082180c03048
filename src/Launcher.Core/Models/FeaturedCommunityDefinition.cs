namespace Launcher.Core.Models;

/// <summary>
/// One curated community: a name for the section header, the hosted game it belongs to, and
/// the pattern its server name is matched against.
/// </summary>
public sealed record FeaturedCommunityDefinition(string Name, string GameId, string Pattern);
