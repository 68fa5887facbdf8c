namespace WorkspaceAdminTools.Services.Governance;

/// <summary>
/// Monday-through-Friday day math used to date every lifecycle reminder.
/// </summary>
public static class BusinessDayService
{
    public static bool IsBusinessDay(DateOnly date)
        => date.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday;

    /// <summary>
    /// Subtracts whole business days by walking each calendar day backwards and
    /// counting only Monday-Friday until the requested count is exhausted.
    /// </summary>
    public static DateOnly SubtractBusinessDays(DateOnly date, int businessDays)
    {
        // Zero returns the date unchanged; negative counts are rejected rather than walking
        // forward.
        if (businessDays < 0)
            throw new ArgumentOutOfRangeException(nameof(businessDays));

        var current = date;
        var remaining = businessDays;
        // The target date itself is never counted, so a Monday target minus one gives the Friday
        // before it; minus five gives the Monday a week earlier.
        while (remaining > 0)
        {
            current = current.AddDays(-1);
            if (IsBusinessDay(current))
                remaining--;
        }

        return current;
    }

    /// <summary>True when the date falls on a Saturday or Sunday.</summary>
    public static bool FallsOnWeekend(DateOnly date) => !IsBusinessDay(date);

    /// <summary>Steps back to the closest Monday-through-Friday day before the value.</summary>
    public static DateOnly PreviousBusinessDay(DateOnly date)
    {
        // Starts from the day before, so a weekday input still moves back; a Monday returns the
        // preceding Friday.
        var current = date.AddDays(-1);
        while (!IsBusinessDay(current))
            current = current.AddDays(-1);
        return current;
    }

    /// <summary>Steps forward to the closest Monday-through-Friday day after the value.</summary>
    public static DateOnly NextBusinessDay(DateOnly date)
    {
        // A Friday or Saturday input returns the following Monday.
        var current = date.AddDays(1);
        while (!IsBusinessDay(current))
            current = current.AddDays(1);
        return current;
    }
}
