using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace WorkspaceAdminTools.Controls;

/// <summary>
/// Lays its children out in rows of equal-width columns: as many columns as fit at
/// MinimumColumnWidth, at most MaximumColumns, at least one. Each row is as tall as its tallest
/// child.
/// </summary>
public sealed class ResponsiveTilePanel : Panel
{
    public static readonly StyledProperty<double> MinimumColumnWidthProperty =
        AvaloniaProperty.Register<ResponsiveTilePanel, double>(nameof(MinimumColumnWidth), 200);

    public static readonly StyledProperty<int> MaximumColumnsProperty =
        AvaloniaProperty.Register<ResponsiveTilePanel, int>(nameof(MaximumColumns), 3);

    static ResponsiveTilePanel()
    {
        // Changing either property triggers a new measure pass.
        AffectsMeasure<ResponsiveTilePanel>(MinimumColumnWidthProperty, MaximumColumnsProperty);
    }

    public double MinimumColumnWidth
    {
        get => GetValue(MinimumColumnWidthProperty);
        set => SetValue(MinimumColumnWidthProperty, value);
    }

    public int MaximumColumns
    {
        get => GetValue(MaximumColumnsProperty);
        set => SetValue(MaximumColumnsProperty, value);
    }

    /// <summary>
    /// With no width limit (inside a horizontal scroller) every child would fit, so the column
    /// count is then MaximumColumns.
    /// </summary>
    private int ColumnsFor(double width)
    {
        int maximum = Math.Max(1, MaximumColumns);
        // A non-positive minimum width would make the division meaningless, so it falls back to
        // MaximumColumns.
        if (double.IsInfinity(width) || MinimumColumnWidth <= 0) return maximum;
        // At 650 wide with a 200 minimum: floor(3.25) = 3 columns, capped at MaximumColumns. At
        // 150 wide the 0 is raised to 1.
        return Math.Clamp((int)Math.Floor(width / MinimumColumnWidth), 1, maximum);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Hidden children take no cell. Arrange filters the same way, so both passes build the
        // same rows.
        var children = Children.Where(child => child.IsVisible).ToArray();
        int columns = ColumnsFor(availableSize.Width);
        // Without a width limit, each child is measured at MinimumColumnWidth.
        double columnWidth = double.IsInfinity(availableSize.Width) ? MinimumColumnWidth : availableSize.Width / columns;
        double height = 0, widest = 0;
        for (int start = 0; start < children.Length; start += columns)
        {
            double rowHeight = 0;
            foreach (var child in children.Skip(start).Take(columns))
            {
                child.Measure(new Size(columnWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                widest = Math.Max(widest, child.DesiredSize.Width);
            }
            height += rowHeight;
        }
        // An unbounded panel reports the widest child times the columns actually used. For
        // example, 2 children at most 180 wide give 360, and an empty panel gives 0.
        double width = double.IsInfinity(availableSize.Width) ? widest * Math.Min(columns, Math.Max(1, children.Length)) : availableSize.Width;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Children.Where(child => child.IsVisible).ToArray();
        int columns = ColumnsFor(finalSize.Width);
        double columnWidth = finalSize.Width / columns;
        double y = 0;
        for (int start = 0; start < children.Length; start += columns)
        {
            var row = children.Skip(start).Take(columns).ToArray();
            // A row is never empty because start < children.Length, so Max cannot throw. Heights
            // come from the last measure.
            double rowHeight = row.Max(child => child.DesiredSize.Height);
            for (int index = 0; index < row.Length; index++)
            {
                row[index].Arrange(new Rect(index * columnWidth, y, columnWidth, rowHeight));
            }
            y += rowHeight;
        }
        return new Size(finalSize.Width, y);
    }
}
