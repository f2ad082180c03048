/*
 * Writes one info line per named checkpoint with process working-set and private memory, managed
 * heap, and GC committed and available bytes, all in MiB. The line also carries bytes allocated
 * since a caller-captured start value and catalogue pool sizes when these are supplied.
 */
using System.Diagnostics;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

public static class MemoryDiagnostics
{
    public static long AllocatedBytes => GC.GetTotalAllocatedBytes(false);

    public static void Log(
        IDiagnosticLogger logger,
        string checkpoint,
        long? allocatedBytesAtStart = null,
        CompactServerCatalogue? catalogue = null)
    {
        using var process = Process.GetCurrentProcess();
        // Refresh makes the working-set and private-memory figures current rather than cached.
        process.Refresh();
        var gcInfo = GC.GetGCMemoryInfo();
        // Callers capture AllocatedBytes earlier and pass it in; the difference is clamped so it
        // never goes negative.
        var allocated = allocatedBytesAtStart is { } start
            ? Math.Max(0L, AllocatedBytes - start)
            : 0L;

        var catalogueText = catalogue is null
            ? ""
            : $"; catalogue={catalogue.Count}; " +
              "pools=" +
              $"names:{catalogue.PoolSizes.Names}," +
              $"hosts:{catalogue.PoolSizes.Hosts}," +
              $"regions:{catalogue.PoolSizes.Regions}," +
              $"maps:{catalogue.PoolSizes.Maps}," +
              $"games:{catalogue.PoolSizes.Games}," +
              $"ids:{catalogue.PoolSizes.TextIds}";

        logger.Info(
            $"Memory checkpoint={checkpoint}; " +
            $"working={Format(process.WorkingSet64)}; " +
            $"private={Format(process.PrivateMemorySize64)}; " +
            $"managed={Format(GC.GetTotalMemory(false))}; " +
            $"gc-committed={Format(gcInfo.TotalCommittedBytes)}; " +
            $"gc-available={Format(gcInfo.TotalAvailableMemoryBytes)}" +
            (allocatedBytesAtStart is null ? "" : $"; allocated={Format(allocated)}") +
            catalogueText);
    }

    /// <summary>
    /// Bytes are shown in MiB with one decimal, so 1572864 becomes "1.5MiB".
    /// </summary>
    private static string Format(long bytes) => $"{bytes / 1024.0 / 1024.0:F1}MiB";
}
