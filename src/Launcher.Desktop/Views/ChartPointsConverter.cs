/*
 * Turns either a comma-separated number string or a list of server history points into polyline
 * points. The points spread evenly across Width, and each value is scaled against the largest one
 * so that the maximum touches the top edge.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Launcher.Core.Models;

namespace Launcher.Desktop.Views;

/// <summary>
/// Turns a history sparkline ("3,5,8") or intelligence chart points into polyline points scaled
/// into a Width × Height box, highest value at the top.
/// </summary>
public sealed class ChartPointsConverter : IValueConverter
{
    public double Width { get; set; } = 320;
    public double Height { get; set; } = 64;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Items that do not parse become 0, and history points that were offline count as 0
        // players.
        var values = value switch
        {
            string sparkline => sparkline.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(item => double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0)
                .ToList(),
            IEnumerable<ServerHistoryPoint> points => points.Select(point => point.Online ? (double)point.Players : 0).ToList(),
            _ => [],
        };
        if (values.Count == 0)
            return new List<Point>();
        // A floor of 1 avoids dividing by zero on an all-zero series. For example, "3,5,8" in
        // 320×64 gives step 160 and points (0,40), (160,24), (320,0).
        var max = Math.Max(1, values.Max());
        // A single value has no step and sits at x = 0.
        var step = values.Count > 1 ? Width / (values.Count - 1) : 0;
        return values.Select((number, index) => new Point(index * step, Height - number / max * Height)).ToList();
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
