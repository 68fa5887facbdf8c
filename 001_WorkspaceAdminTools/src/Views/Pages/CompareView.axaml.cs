/*
 * Code-behind that shows or hides CompareGrid columns from checkboxes whose Tag holds a zero-based
 * column index; bad senders, tags or indexes are ignored.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Pages;

public partial class CompareView : UserControl
{
    public CompareView()
    {
        InitializeComponent();
    }

    private void ColumnVisibility_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.Tag == null) return;
        if (!int.TryParse(cb.Tag.ToString(), out var idx)) return;
        if (idx < 0 || idx >= CompareGrid.Columns.Count) return;
        // An unchecked or indeterminate (null) box hides the column.
        CompareGrid.Columns[idx].IsVisible = cb.IsChecked == true;
    }
}
