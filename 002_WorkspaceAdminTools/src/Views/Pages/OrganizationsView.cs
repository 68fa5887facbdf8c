/*
 * Code-behind for the organizations page. It vets a service-account JSON before importing it,
 * finds a GAM configuration directory and lists its sections, and builds labelled form rows in
 * code. It also routes clicks and double-taps to view-model commands or editor dialogs. Generic-ID
 * and freelancer editor windows are not opened by the click handlers. They open when the view
 * model raises a change to IsGenericIdEditorOpen or IsFreelancerEditorOpen, and two window-open
 * flags stop a second window of the same kind from stacking. The view model tracked for those
 * notifications is replaced through ConfigureGovernanceEditorRequests, which drops the old
 * subscription before adding a new one.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Controls;
using WorkspaceAdminTools.Views.Dialogs;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Only writes target.Text after every check passes: a single JSON file is picked, it has a
    /// local path, it inspects as a valid service account, and its permissions are restricted,
    /// either already or after hardening. Every early return leaves target unchanged, and each
    /// failure is shown to the user in a dialog on owner.
    /// </summary>
    static async Task BrowseServiceAccountAsync(Window owner, TextBox target,
        string title)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Google Service Account JSON")
                    {
                        Patterns = ["*.json"]
                    }
                ]
            });
        // Cancelling the picker gives an empty list, so FirstOrDefault returns null and the method
        // ends without a dialog.
        var file = files.FirstOrDefault();
        if (file is null)
        {
            return;
        }

        // TryGetLocalPath returns null when the picked item has no local file-system path, and
        // such a file cannot be inspected or hardened.
        var localPath = file.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(localPath))
        {
            await new MessageDialog(
                    "Service-account credential",
                    "Workspace Admin Tools requires a local service-account JSON file.")
                .ShowDialog(owner);
            return;
        }

        var security = ServiceAccountFileSecurityService.Inspect(localPath);
        if (!security.IsValidServiceAccount)
        {
            await new MessageDialog("Invalid service-account JSON",
                    security.Message)
                .ShowDialog(owner);
            return;
        }

        // When permissions are loose there are two routes. If hardening is possible, the user is
        // asked first. If it is not, a warning is shown and the method stops.
        if (!security.PermissionsAreRestricted)
        {
            if (security.CanHarden)
            {
                var protectCredential = await new ConfirmationDialog(
                        "Protect service-account credential?",
                        security.Message + "\n\nThis file can contain a private key with privileged Google Workspace access. Would you like Workspace Admin Tools to restrict the file so only your user account can read or modify it?",
                        "Protect Credential")
                    .ShowDialog<bool>(owner);
                // If the user declines, hardening is skipped and control falls through to the
                // re-inspection below. That re-inspection then refuses the file unless its
                // permissions have become restricted in the meantime.
                if (protectCredential)
                {
                    var hardened =
                        ServiceAccountFileSecurityService.Harden(localPath);
                    await new MessageDialog(
                            hardened.PermissionsAreRestricted
                                ? "Credential protected"
                                : "Credential protection warning",
                            hardened.Message)
                        .ShowDialog(owner);
                    // The failure has already been reported by the dialog above, so returning here
                    // avoids showing a second "protection required" message.
                    if (!hardened.PermissionsAreRestricted)
                    {
                        return;
                    }
                }
            }
            else
            {
                await new MessageDialog("Credential protection warning",
                        security.Message)
                    .ShowDialog(owner);
                return;
            }

            // The file is inspected again even after a successful Harden, so the decision rests on
            // the file's current state rather than on the hardening result.
            var rechecked =
                ServiceAccountFileSecurityService.Inspect(localPath);
            if (!rechecked.PermissionsAreRestricted)
            {
                await new MessageDialog("Credential protection required",
                        "Workspace Admin Tools will not use this service-account credential until its file permissions are restricted to the current user and required system principals.")
                    .ShowDialog(owner);
                return;
            }
        }

        // The text box receives whatever ImportAsync returns for the original file path, not the
        // picked path itself.
        target.Text =
            await ManagedGoogleCredentialStore.ImportAsync(localPath);
    }

    /// <summary>
    /// A setup action supplied by the view model takes priority. The add-organization dialog is
    /// shown only when no such action exists.
    /// </summary>
    async void AddOrganization_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is OrganizationsViewModel viewModel &&
            viewModel.OpenOrganizationSetupAction is not null)
        {
            await viewModel.OpenOrganizationSetupAction();
            return;
        }

        // If the control is not hosted in a Window, for example when it is detached, the click
        // does nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        await ShowAddOrganizationDialogAsync(owner);
    }

    /// <summary>
    /// Builds candidate directories in probe order and returns the first one that contains gam.cfg,
    /// or null if none does. Starting from the executable's folder, up to five levels are checked,
    /// walking toward the root. Each level adds itself and its .gam, gam and config subfolders. For
    /// C:\Tools\GAM\gam.exe the order is C:\Tools\GAM, C:\Tools\GAM\.gam, C:\Tools\GAM\gam,
    /// C:\Tools\GAM\config, then the same four for C:\Tools, then C:\. The walk stops early when
    /// Parent is null.
    /// </summary>
    static string? DetectGamConfigurationDirectory(string? gamExecutablePath)
    {
        var candidates = new System.Collections.Generic.List<string>();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (!string.IsNullOrWhiteSpace(gamExecutablePath))
        {
            var executableDirectory = Path.GetDirectoryName(gamExecutablePath);
            var current = string.IsNullOrWhiteSpace(executableDirectory)
                ? null
                : new DirectoryInfo(executableDirectory);
            for (var depth = 0; current is not null && depth < 5;
                 depth++, current = current.Parent)
            {
                candidates.Add(current.FullName);
                candidates.Add(Path.Combine(current.FullName, ".gam"));
                candidates.Add(Path.Combine(current.FullName, "gam"));
                candidates.Add(Path.Combine(current.FullName, "config"));
            }
        }

        // The fixed per-user locations are probed only after every directory near the executable.
        candidates.Add(Path.Combine(home, ".gam"));
        candidates.Add(Path.Combine(home, "GAM"));
        candidates.Add(Path.Combine(home, "gam"));
        candidates.Add(Path.Combine(roamingAppData, "GAM"));
        candidates.Add(Path.Combine(roamingAppData, "gam"));
        candidates.Add(Path.Combine(localAppData, "GAM"));
        candidates.Add(Path.Combine(localAppData, "gam"));

        // Distinct keeps the first occurrence of each path, ignoring case, so the probe order
        // built above is preserved.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(Path.Combine(candidate, "gam.cfg")))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Clears the list and the selection before any early return, so sections from a previous
    /// directory never remain when the new directory is blank or has no gam.cfg.
    /// </summary>
    static void LoadGamSections(string configurationDirectory,
        System.Collections.ObjectModel.ObservableCollection<string> sections,
        ComboBox comboBox)
    {
        sections.Clear();
        comboBox.SelectedItem = null;

        if (string.IsNullOrWhiteSpace(configurationDirectory))
        {
            return;
        }

        var configurationFile = Path.Combine(configurationDirectory, "gam.cfg");
        if (!File.Exists(configurationFile))
        {
            return;
        }

        // A trimmed line counts as a section header only if it is wholly bracketed. "[default]"
        // yields "default". Length > 2 rejects "[]", and "[ ]" trims to blank and is dropped. A
        // line like "[a] ;note" is skipped because it does not end with "]". Duplicates differing
        // only in case keep their first spelling before sorting.
        var discoveredSections = File.ReadLines(configurationFile)
            .Select(line => line.Trim())
            .Where(line => line.Length > 2 && line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            .Select(line => line[1..^1].Trim())
            .Where(section => !string.IsNullOrWhiteSpace(section))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(section => section);

        foreach (var section in discoveredSections)
        {
            sections.Add(section);
        }

        // Selection rule: a lone section is selected automatically. Otherwise a section named
        // DEFAULT in any case is selected. Failing both, nothing is selected.
        if (sections.Count == 1)
        {
            comboBox.SelectedIndex = 0;
            return;
        }

        var defaultSection = sections.FirstOrDefault(section =>
            string.Equals(section, "DEFAULT",
                StringComparison.OrdinalIgnoreCase));
        if (defaultSection is not null)
        {
            comboBox.SelectedItem = defaultSection;
        }
    }

    /// <summary>
    /// The input takes the remaining width ("*") and the browse button only its own width ("Auto"),
    /// with the label stacked above both.
    /// </summary>
    static Control CreatePathField(string label, Control input, Button browseButton)
    {
        var inputRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        Grid.SetColumn(input, 0);
        Grid.SetColumn(browseButton, 1);
        inputRow.Children.Add(input);
        inputRow.Children.Add(browseButton);

        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = label, Foreground = Brush.Parse("#475467") },
                inputRow
            }
        };
    }

    /// <summary>
    /// The top margin of 8 separates each heading from the field group before it.
    /// </summary>
    static Control CreateSectionHeading(string title, string description)
    {
        return new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Text = title,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brush.Parse("#172033")
                },
                new TextBlock
                {
                    Text = description,
                    FontSize = 12,
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };
    }

    /// <summary>
    /// Stacks a label above an input, matching the label colour used in CreatePathField.
    /// </summary>
    static Control CreateField(string label, Control input)
    {
        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = label, Foreground = Brush.Parse("#475467") },
                input
            }
        };
    }

    /// <summary>
    /// Enables type-ahead on the eight account-governance combo boxes. Suggestions are requested on
    /// both Loaded and DataContextChanged, so they load whichever of the two happens after the view
    /// model is available. The same view model can therefore receive more than one
    /// EnsureAccountGovernanceSuggestionsAsync call.
    /// </summary>
    void ConfigureAccountGovernanceTypeAhead()
    {
        TypeAheadComboBoxBehavior.Configure(GenericIdEmailComboBox);
        TypeAheadComboBoxBehavior.Configure(GenericIdDisplayNameComboBox);
        TypeAheadComboBoxBehavior.Configure(GenericIdOwnerComboBox);
        TypeAheadComboBoxBehavior.Configure(GenericIdManagementGroupComboBox);
        TypeAheadComboBoxBehavior.Configure(FreelancerEmailComboBox);
        TypeAheadComboBoxBehavior.Configure(FreelancerDisplayNameComboBox);
        TypeAheadComboBoxBehavior.Configure(FreelancerPmComboBox);
        TypeAheadComboBoxBehavior.Configure(FreelancerManagementGroupComboBox);
        Loaded += async (_, _) =>
        {
            if (DataContext is OrganizationsViewModel viewModel)
            {
                await viewModel.EnsureAccountGovernanceSuggestionsAsync();
            }
        };
        DataContextChanged += async (_, _) =>
        {
            if (DataContext is OrganizationsViewModel viewModel)
            {
                await viewModel.EnsureAccountGovernanceSuggestionsAsync();
            }
        };
    }

    /// <summary>
    /// The new-unit command runs before the editor opens, and false opens the editor in create
    /// mode.
    /// </summary>
    async void AddManagementGroup_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel vm)
        {
            return;
        }

        vm.NewOrganizationalUnitCommand.Execute(null);
        await ShowManagementGroupEditorAsync(vm, false);
    }

    /// <summary>
    /// Editing needs a selected unit, otherwise the click is ignored.
    /// </summary>
    async void EditManagementGroup_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel vm ||
            vm.SelectedOrganizationalUnit is null)
        {
            return;
        }

        await ShowManagementGroupEditorAsync(vm, true);
    }

    /// <summary>
    /// Acts only when the clicked button's DataContext is a governance unit that has children. The
    /// event is marked handled only after toggling, so clicks on leaf rows keep routing normally.
    /// </summary>
    void ManagementGroupTreeToggle_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel viewModel ||
            sender is not Button button ||
            button.DataContext is not WorkspaceAdminTools.Services.Cloud
                .CloudOrganizationalUnitGovernance
            unit)
        {
            return;
        }

        if (!viewModel.ManagementGroupHasChildren(unit))
        {
            return;
        }

        viewModel.ToggleManagementGroupExpanded(unit);
        e.Handled = true;
    }

    /// <summary>
    /// Double-tapping opens the selected unit's editor in edit mode. Without a selection nothing
    /// happens.
    /// </summary>
    async void ManagementGroupsGrid_DoubleTapped(object? sender,
        Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is OrganizationsViewModel vm &&
            vm.SelectedOrganizationalUnit is not null)
        {
            await ShowManagementGroupEditorAsync(vm, true);
        }
    }

    /// <summary>
    /// Ignored when changes are not allowed, nothing is selected, or a generic-ID editor is already
    /// open, whether flagged by the view model or by the window flag. Only the command is executed
    /// here, and the window itself comes from the property-change path below.
    /// </summary>
    void GenericIdsGrid_DoubleTapped(object? sender,
        Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel vm ||
            !vm.CanChangeGenericIds ||
            vm.SelectedGenericId == null ||
            vm.IsGenericIdEditorOpen || _genericEditorWindowOpen)
        {
            return;
        }

        vm.EditGenericIdCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Same guards as the generic-ID grid, applied to freelancers and their own flags.
    /// </summary>
    void FreelancersGrid_DoubleTapped(object? sender,
        Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel vm ||
            !vm.CanChangeFreelancers || vm.SelectedFreelancer == null ||
            vm.IsFreelancerEditorOpen || _freelancerEditorWindowOpen)
        {
            return;
        }

        vm.EditFreelancerCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Marks every wheel event on the date picker as handled, so it is not routed any further.
    /// </summary>
    void GovernanceDatePicker_PointerWheelChanged(object? sender,
        Avalonia.Input.PointerWheelEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Unsubscribing from the previous view model first avoids duplicate handlers and keeps a
    /// replaced view model from opening editors. The immediate queue call covers an editor flag
    /// that was already true before the subscription existed.
    /// </summary>
    void ConfigureGovernanceEditorRequests()
    {
        if (_governanceEditorVm is not null)
        {
            _governanceEditorVm.PropertyChanged -=
                GovernanceEditorVm_PropertyChanged;
        }

        _governanceEditorVm = DataContext as OrganizationsViewModel;
        if (_governanceEditorVm is not null)
        {
            _governanceEditorVm.PropertyChanged +=
                GovernanceEditorVm_PropertyChanged;
            QueueGovernanceEditorIfRequested(_governanceEditorVm);
        }
    }

    /// <summary>
    /// Only the two editor-open properties can trigger a window, and every other change is ignored.
    /// </summary>
    void GovernanceEditorVm_PropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not OrganizationsViewModel vm)
        {
            return;
        }

        if (e.PropertyName == nameof(OrganizationsViewModel.IsGenericIdEditorOpen) ||
            e.PropertyName == nameof(OrganizationsViewModel.IsFreelancerEditorOpen))
        {
            QueueGovernanceEditorIfRequested(vm);
        }
    }

    /// <summary>
    /// Posting to the UI dispatcher defers opening the window until the current notification
    /// finishes. Each flag is set before awaiting the dialog, so repeated notifications during that
    /// await cannot open a second window of the same kind. The freelancer check runs only after the
    /// generic-ID dialog closes. Each dialog opens in edit mode when its item is selected and in
    /// create mode otherwise.
    /// </summary>
    void QueueGovernanceEditorIfRequested(OrganizationsViewModel vm)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            if (vm.IsGenericIdEditorOpen && !_genericEditorWindowOpen)
            {
                _genericEditorWindowOpen = true;
                try
                {
                    await ShowGenericIdEditorAsync(
                        vm, vm.SelectedGenericId != null);
                }
                finally
                {
                    // Resetting in finally clears the flag even when the dialog throws, so later
                    // requests are not blocked.
                    _genericEditorWindowOpen = false;
                }
            }

            if (vm.IsFreelancerEditorOpen && !_freelancerEditorWindowOpen)
            {
                _freelancerEditorWindowOpen = true;
                try
                {
                    await ShowFreelancerEditorAsync(
                        vm, vm.SelectedFreelancer != null);
                }
                finally
                {
                    _freelancerEditorWindowOpen = false;
                }
            }
        });
    }

    /// <summary>
    /// Only executes the new-item command. Opening the editor window depends on the view model's
    /// open flag.
    /// </summary>
    void AddGenericId_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel vm ||
            !vm.CanChangeGenericIds)
        {
            return;
        }

        vm.NewGenericIdCommand.Execute(null);
    }

    /// <summary>
    /// Both permission and selection are required. Editing with no selected generic ID does
    /// nothing.
    /// </summary>
    void EditGenericId_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel vm ||
            !vm.CanChangeGenericIds)
        {
            return;
        }

        if (vm.SelectedGenericId == null)
        {
            return;
        }

        vm.EditGenericIdCommand.Execute(null);
    }

    /// <summary>
    /// Mirrors AddGenericId_Click for freelancers, gated by CanChangeFreelancers.
    /// </summary>
    void AddFreelancer_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel vm ||
            !vm.CanChangeFreelancers)
        {
            return;
        }

        vm.NewFreelancerCommand.Execute(null);
    }

    /// <summary>
    /// Mirrors EditGenericId_Click, requiring a selected freelancer.
    /// </summary>
    void EditFreelancer_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel vm ||
            !vm.CanChangeFreelancers)
        {
            return;
        }

        if (vm.SelectedFreelancer == null)
        {
            return;
        }

        vm.EditFreelancerCommand.Execute(null);
    }
    /// <summary>
    /// Small dim-grey label used by AddFormField, which is distinct from the styled labels in
    /// CreateField.
    /// </summary>
    static TextBlock FieldLabel(string text) =>
        new()
        {
            Text = text,
            Foreground = Brushes.DimGray,
            FontSize = 12
        };

    /// <summary>
    /// Wraps the label and control in one panel and places that panel at the given row and column.
    /// The grid's row and column definitions are taken as given and not created here.
    /// </summary>
    static void AddFormField(Grid grid, int row, int column, string label, Control control)
    {
        var panel = new StackPanel { Spacing = 5 };
        panel.Children.Add(FieldLabel(label));
        panel.Children.Add(control);
        Grid.SetRow(panel, row);
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
    }
}
