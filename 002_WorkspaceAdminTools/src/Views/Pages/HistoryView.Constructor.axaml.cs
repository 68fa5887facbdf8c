using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages;

/// <summary>
/// Hosts the history application.
/// </summary>
public partial class HistoryView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="HistoryView"/> class.
    /// </summary>
    public HistoryView()
    {
        // Loads the compiled XAML; the integrity texts show the data context's default strings
        // until replaced.
        InitializeComponent();
    }
}
