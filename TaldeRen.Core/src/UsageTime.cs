/*
 * Formats remaining and total seconds as minutes and zero-padded seconds; negatives show as zero,
 * so 125 becomes 2 and 05.
 */
namespace TaldeRen.Core;

public static class UsageTime
{
    public static string Format(long remainingSeconds, long totalSeconds)
    {
        var remaining = Math.Max(0, remainingSeconds);
        var total = Math.Max(0, totalSeconds);
        return FormattableString.Invariant(
            $"本月可用 {remaining / 60}分{remaining % 60:D2}秒 / {total / 60}分{total % 60:D2}秒");
    }
}
