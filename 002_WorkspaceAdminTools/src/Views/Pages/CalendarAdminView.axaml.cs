/*
 * Code-behind for the calendar admin page. It applies the shared page layout and, once the visual
 * tree is loaded, attaches type-ahead behavior to the editable user search box. It also hands the
 * view model a callback that opens a modal "add permission" dialog. The dialog collects a type,
 * value and role, checks that every non-Default type has a value, then calls the view model's
 * AddPermissionAsync before closing. The callback is assigned again whenever the data context
 * changes, so a replacement view model can still open the dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class CalendarAdminView : UserControl
{
    /// <summary>
    /// Set only after the type-ahead behavior is attached, so later Loaded events skip configuring
    /// the same combo box a second time.
    /// </summary>
    private bool _configured;

    public CalendarAdminView()
    {
        InitializeComponent();
        AdminPageLayoutBehavior.Configure(this);
        // Visual descendants exist only after loading, so the search box lookup waits for Loaded
        // rather than running in the constructor.
        Loaded += (_, _) =>
        {
            ConfigureUserSearch();
            ConfigureAddPermissionDialog();
        };
        DataContextChanged += (_, _) => ConfigureAddPermissionDialog();
    }

    private void ConfigureUserSearch()
    {
        if (_configured) return;
        // Takes the first editable ComboBox in the visual tree; if none is found, _configured
        // stays false and the next Loaded tries again.
        var userCombo = this.GetVisualDescendants().OfType<ComboBox>().FirstOrDefault(x => x.IsEditable);
        if (userCombo is not null)
        {
            TypeAheadComboBoxBehavior.Configure(userCombo);
            _configured = true;
        }
    }

    private void ConfigureAddPermissionDialog()
    {
        if (DataContext is CalendarAdminViewModel viewModel)
            viewModel.ShowAddPermissionDialogAsync = ShowAddPermissionDialogAsync;
    }

    private async Task ShowAddPermissionDialogAsync()
    {
        // Without a Window owner or a CalendarAdminViewModel context, the method returns without
        // opening anything.
        if (TopLevel.GetTopLevel(this) is not Window owner || DataContext is not CalendarAdminViewModel viewModel) return;
        // Index 1 preselects "User".
        var type = new ComboBox { ItemsSource = new[] { "Default", "User", "Group", "Domain" }, SelectedIndex = 1 };
        var value = new TextBox { Watermark = "User/group email or domain" };
        var valueLabel = new TextBlock { Text = "Value" };
        var role = new ComboBox { ItemsSource = viewModel.Roles, SelectedItem = viewModel.Role };
        var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        // Default needs no target, so the value box and its label are hidden for it and shown for
        // every other type.
        void SyncValue()
        {
            var required = !string.Equals(type.SelectedItem?.ToString(), "Default", StringComparison.OrdinalIgnoreCase);
            value.IsVisible = required;
            valueLabel.IsVisible = required;
        }
        type.SelectionChanged += (_, _) => SyncValue();
        SyncValue();

        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        var add = new Button { Content = "Add", MinWidth = 100 };
        var dialog = new Window { Title = "Add Calendar Permission", Width = 500, Height = 390, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        cancel.Click += (_, _) => dialog.Close();
        add.Click += async (_, _) =>
        {
            // Null selections fall back to "User" and "reader", and null text becomes empty.
            var selectedType = type.SelectedItem?.ToString() ?? "User";
            var selectedValue = value.Text?.Trim() ?? string.Empty;
            var selectedRole = role.SelectedItem?.ToString() ?? "reader";
            // For example, type "Group" with value "  " trims to empty, so the error appears and
            // the dialog stays open.
            if (!string.Equals(selectedType, "Default", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(selectedValue))
            {
                error.Text = "Enter a value for the selected permission type.";
                error.IsVisible = true;
                return;
            }
            await viewModel.AddPermissionAsync(selectedType, selectedValue, selectedRole);
            dialog.Close();
        };
        dialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(24),
            Child = new StackPanel { Spacing = 12, Children =
            {
                new TextBlock { Text = "Add Calendar Permission", FontSize = 22, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                new TextBlock { Text = "Choose the ACL type and role. Default applies to users not matched by a more specific permission.", Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBlock { Text = "Type" }, type, valueLabel, value, new TextBlock { Text = "Role" }, role, error,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10, Children = { cancel, add } }
            } }
        };
        // Completes only when the dialog closes, so whoever awaits this callback resumes after the
        // user cancels or the add finishes.
        await dialog.ShowDialog(owner);
    }
}
