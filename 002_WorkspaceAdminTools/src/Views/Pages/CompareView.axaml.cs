/*
 * Code-behind for a compare page: one click handler shows or hides a details panel and relabels
 * its toggle button, and another shows or hides a grid column picked by the clicked checkbox's
 * Tag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Pages;

public partial class CompareView : UserControl
{
    public CompareView()
    {
        BuildLayout();
    }

    private void DetailsToggle_Click(object? sender, RoutedEventArgs e)
    {
        var panel = this.FindControl<Border>("DetailsPanel");
        var toggle = this.FindControl<Button>("DetailsToggle");
        if (panel is null || toggle is null) return;
        panel.IsVisible = !panel.IsVisible;
        toggle.Content = panel.IsVisible ? "Hide details" : "Show details";
    }

    private void ColumnVisibility_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        // Tag holds the column index as text, so "2" targets the third column; a missing or
        // non-numeric Tag does nothing.
        if (cb.Tag is not string s || !int.TryParse(s, out int idx)) return;
        var grid = this.FindControl<DataGrid>("CompareGrid");
        if (grid is null || idx < 0 || idx >= grid.Columns.Count) return;
        grid.Columns[idx].IsVisible = cb.IsChecked == true;
    }
}
