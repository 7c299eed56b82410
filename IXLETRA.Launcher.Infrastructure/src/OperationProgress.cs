/*
 * Formats operation progress for display and measures average transfer speed; TransferSpeedMeter
 * supplies the BytesPerSecond value that ToDisplayText renders through FormatTransferSpeed.
 */
namespace IXLETRA.Launcher.Infrastructure;

public sealed record OperationProgress(
    string Stage,
    double Percentage,
    double? BytesPerSecond = null)
{
    public string ToDisplayText()
    {
        // Speed is shown only when it is positive. With null or zero speed, a Percentage of 42.6
        // gives "Stage - 43%".
        return BytesPerSecond is > 0
            ? $"{Stage} - {Percentage:0}% - {FormatTransferSpeed(BytesPerSecond.Value)}"
            : $"{Stage} - {Percentage:0}%";
    }

    public static string FormatTransferSpeed(double bytesPerSecond)
    {
        if (!double.IsFinite(bytesPerSecond) || bytesPerSecond < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bytesPerSecond));
        }

        // For example, 1536 gives "1.5 Kio/s", 2621440 gives "2.5 Mio/s" and 500 gives "500 o/s";
        // the decimal separator follows the current culture.
        return bytesPerSecond >= 1024 * 1024
            ? $"{bytesPerSecond / (1024 * 1024):0.0} Mio/s"
            : bytesPerSecond >= 1024
                ? $"{bytesPerSecond / 1024:0.0} Kio/s"
                : $"{bytesPerSecond:0} o/s";
    }
}

internal sealed class TransferSpeedMeter
{
    private readonly System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();
    private long _transferredBytes;

    public double AddBytes(int count)
    {
        _transferredBytes += count;
        // Returns the average since construction rather than an instantaneous rate: 65536 bytes
        // after 0.5 s gives 131072. The 1 ms floor avoids dividing by zero on an immediate first
        // call.
        return _transferredBytes / Math.Max(_stopwatch.Elapsed.TotalSeconds, 0.001);
    }
}
