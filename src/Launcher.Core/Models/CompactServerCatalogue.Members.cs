/*
 * The catalogue's lookup and matching members beside the packed storage: Get for callers that
 * want a nullable result, the host part of a search, and the pools' text entry points.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;

namespace Launcher.Core.Models;

public sealed partial class CompactServerCatalogue
{
    /// <summary>
    /// The row for an id in any GUID spelling or as text, or null when the catalogue lacks it.
    /// </summary>
    public ServerSummary? Get(string id) => TryGet(id, out var server) ? server : null;

    /// <summary>
    /// Matches the row's host as text; packed IPv4 hosts are formatted on the stack first.
    /// </summary>
    private bool HostMatchesQuery(CatalogueSearch.Query query, in Entry entry)
    {
        if (!HasEndpoint(entry))
            return false;
        if ((entry.Flags & HostIsIpv4Flag) != 0)
        {
            Span<char> temporary = stackalloc char[15];
            var length = FormatIPv4((uint)entry.Host, temporary);
            return query.MatchesText(temporary[..length]);
        }
        return query.MatchesText(_hosts.GetString(entry.Host));
    }

    private sealed partial class Utf8BlobPool
    {
        public int Add(string value) => Add(Encoding.UTF8.GetBytes(value));

        /// <summary>
        /// Interns the current string token's unescaped UTF-8 bytes without creating a string.
        /// </summary>
        public int Add(ref Utf8JsonReader reader)
        {
            if (!reader.HasValueSequence && !reader.ValueIsEscaped)
                return Add(reader.ValueSpan);

            var maxLength = reader.HasValueSequence ? checked((int)reader.ValueSequence.Length) : reader.ValueSpan.Length;
            var rented = ArrayPool<byte>.Shared.Rent(Math.Max(1, maxLength));
            try
            {
                var written = reader.CopyString(rented);
                return Add(rented.AsSpan(0, written));
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }

        /// <summary>
        /// Compares two stored values as text, ignoring case, the way name sorting orders rows.
        /// </summary>
        public int CompareOrdinalIgnoreCase(int left, int right)
        {
            if (left == right)
                return 0;
            var leftUtf8 = GetUtf8(left);
            var rightUtf8 = GetUtf8(right);
            // n UTF-8 bytes never decode to more than n chars, so short names compare on the stack.
            if (leftUtf8.Length > StackDecodeChars || rightUtf8.Length > StackDecodeChars)
                return string.Compare(GetString(left), GetString(right), StringComparison.OrdinalIgnoreCase);
            Span<char> leftChars = stackalloc char[StackDecodeChars];
            Span<char> rightChars = stackalloc char[StackDecodeChars];
            var leftLength = Encoding.UTF8.GetChars(leftUtf8, leftChars);
            var rightLength = Encoding.UTF8.GetChars(rightUtf8, rightChars);
            return leftChars[..leftLength].CompareTo(rightChars[..rightLength], StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed partial class StringPool
    {
        public int Add(ref Utf8JsonReader reader) => Add(reader.GetString() ?? "");
    }
}
