/*
 * Shows a window with a title, a message and three labelled buttons, and closes with the clicked
 * button's label as the dialog result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WorkspaceAdminTools.Views.Dialogs;

public partial class ThreeChoiceDialog : Window
{
    /// <summary>
    /// These fields stay null when only the parameterless constructor runs, so each button then
    /// closes with a null result.
    /// </summary>
    private string? _primaryChoice;
    private string? _secondaryChoice;
    private string? _cancelChoice;

    public ThreeChoiceDialog()
    {
        InitializeComponent();
        DialogCloseBehavior.Attach(this);
    }

    /// <summary>
    /// Chaining to this() builds the controls before their text is set.
    /// </summary>
    public ThreeChoiceDialog(string title, string message, string primaryChoice, string secondaryChoice, string cancelChoice) : this()
    {
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        _primaryChoice = primaryChoice;
        _secondaryChoice = secondaryChoice;
        _cancelChoice = cancelChoice;
        PrimaryButton.Content = primaryChoice;
        SecondaryButton.Content = secondaryChoice;
        CancelButton.Content = cancelChoice;
    }

    /// <summary>
    /// Two identical labels give identical results, so the caller cannot tell those buttons apart.
    /// </summary>
    private void Primary_Click(object? sender, RoutedEventArgs e) => Close(_primaryChoice);
    private void Secondary_Click(object? sender, RoutedEventArgs e) => Close(_secondaryChoice);
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(_cancelChoice);
}
