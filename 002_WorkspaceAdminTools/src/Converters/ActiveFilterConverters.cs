using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace WorkspaceAdminTools.Converters;

/// <summary>
/// Converts a bool (IsActive) to a selected-filter border brush.
/// true  → #1565C0 (dark blue border)
/// false → #DDE2E8 (cool light gray border)
/// </summary>
public sealed class ActiveFilterBorderConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true counts as active; null or any other value gives the inactive border.
        if (value is bool isActive && isActive)
            return new SolidColorBrush(Color.Parse("#1565C0"));

        return new SolidColorBrush(Color.Parse("#DDE2E8"));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts a bool (IsActive) to a background brush for filter cards.
/// true  → #DCEBFF (light blue fill)
/// false → White
/// </summary>
public sealed class ActiveFilterBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-bool values, including null, get the white background.
        if (value is bool isActive && isActive)
            return new SolidColorBrush(Color.Parse("#DCEBFF"));

        return new SolidColorBrush(Colors.White);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Subtracts scrollbar gutter (16px) from the scroll viewport to prevent horizontal overflow.
/// </summary>
public sealed class ScrollViewportWidthConverter : IValueConverter
{
    /// <summary>
    /// Viewport 500 gives 484; values under 16 clamp to 0 so no negative width is produced.
    /// </summary>
    private const double ScrollbarGutter = 16.0;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is double viewport)
            return Math.Max(0d, viewport - ScrollbarGutter);

        // Non-double input such as null or NaN-free integers yields zero width.
        return 0d;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Maps a changed-field name to a badge background color.
/// </summary>
public sealed class ChangedFieldBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Keys must match the strings put in ChangedFields exactly, including case, or the badge
        // falls to the neutral default.
        var field = value?.ToString() ?? string.Empty;

        var colorHex = field switch
        {
            "Department"    => "#DCEBFF",
            "Title"         => "#DFF6E5",
            "Phone"         => "#FFF0D6",
            "Display name"  => "#EEE4FF",
            "First name"    => "#DDF7F4",
            "Last name"     => "#FCE3EC",
            "New contact"   => "#D9E8FF",
            _               => "#EEF2F6"
        };

        return new SolidColorBrush(Color.Parse(colorHex));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
