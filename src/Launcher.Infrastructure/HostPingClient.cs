/*
 * Measures round-trip time to a host with a single ICMP ping for latency display. It reports null
 * instead of throwing on any failure except cancellation.
 */
using System.Net.NetworkInformation;

namespace Launcher.Infrastructure;

/// <summary>Best-effort ICMP ping for server list host latency display.</summary>
public static class HostPingClient
{
    /// <summary>
    /// Returns a round-trip time in milliseconds, or null if the host is empty,
    /// unreachable, blocks ICMP, or the ping fails for any reason.
    /// </summary>
    public static async Task<int?> PingAsync(string host, int timeoutMs = 2_500, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(host))
            return null;

        try
        {
            using var ping = new Ping();
            // The registration is declared after the Ping, so it is disposed first, and the
            // callback cannot run against a disposed Ping.
            using var registration = cancellationToken.Register(() =>
            {
                // SendPingAsync is not given the token here; cancel the
                // in-flight request instead.
                try { ping.SendAsyncCancel(); } catch { }
            });
            var reply = await ping.SendPingAsync(host, timeoutMs);
            // A reply faster than one millisecond is reported as 1, so a successful ping never
            // shows 0.
            return reply.Status == IPStatus.Success
                ? (int)Math.Max(1, reply.RoundtripTime)
                : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes back to the caller, while every other exception means no latency.
            throw;
        }
        catch
        {
            // Firewalls and host filtering routinely block ICMP; report no latency.
            return null;
        }
    }
}
