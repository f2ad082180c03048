/*
 * Provides a shared, initially empty map from string keys to optional server summaries, with
 * ordinal key matching.
 */
using Launcher.Core.Models;

namespace Launcher.Desktop.ViewModels;

internal static class SavedServerFallbacks
{
    public static readonly Dictionary<string, ServerSummary?> Empty = new(StringComparer.Ordinal);
}
