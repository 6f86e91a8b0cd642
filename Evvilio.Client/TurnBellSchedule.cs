/*
 * Maps the remaining turn time to a five-second bell mark within the last minute. SelfTest checks
 * that a two-minute countdown rings each mark once, from 60 down to 5.
 */
namespace Evvilio.Client;

internal static class TurnBellSchedule
{
    /// <summary>Returns the five-second mark for the remaining time within the last minute; zero is silent.</summary>
    public static int? Threshold(double remainingSeconds)
    {
        if (remainingSeconds <= 0 || remainingSeconds > 60) return null;
        // Rounds up to a multiple of five: 57.3 gives ceil(11.46) * 5 = 60, exactly 55 gives 55,
        // and 0.1 gives 5.
        var mark = (int)Math.Ceiling(remainingSeconds / 5) * 5;
        return mark is >= 5 and <= 60 ? mark : null;
    }

    public static int[] SelfTest()
    {
        var marks = new System.Collections.Generic.List<int>();
        var last = -1;
        // Counts down from 120 to 0 seconds in one-second steps; a mark is recorded only when it
        // changes, and 0 gives null, so no zero mark appears.
        for (var elapsed = 0; elapsed <= 120; elapsed++)
        {
            var mark = Threshold(120 - elapsed);
            if (mark is { } value && value != last)
            {
                last = value; marks.Add(value);
            }
        }
        var expected = new[] { 60, 55, 50, 45, 40, 35, 30, 25, 20, 15, 10, 5 };
        if (!marks.SequenceEqual(expected)) throw new InvalidOperationException("Turn bell schedule failed: " + string.Join(',', marks));
        return marks.ToArray();
    }
}
