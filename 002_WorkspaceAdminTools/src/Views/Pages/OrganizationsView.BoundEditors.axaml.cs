namespace WorkspaceAdminTools.Views.Pages;

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.ViewModels.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// The handler does nothing unless there is a view model, a selected organization and an owning
    /// window to parent the dialog.
    /// </summary>
    async void EditOrganization_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel viewModel ||
            viewModel.SelectedOrganization is not { } organization ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        await ShowEditOrganizationDialogAsync(owner, organization);
    }

    /// <summary>
    /// The confirmation is the last test in the chain, so it is asked only once the other three
    /// conditions hold; declining it ends the handler like a missing selection.
    /// </summary>
    async void DeleteOrganization_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel viewModel ||
            viewModel.SelectedOrganization is not { } organization ||
            TopLevel.GetTopLevel(this) is not Window owner ||
            !await ShowDeleteConfirmationAsync(owner, organization.DisplayName))
        {
            return;
        }

        try
        {
            await viewModel.DeleteOrganizationPermanentlyAsync(organization, organization.Domain);
            // The list is refreshed only after the delete succeeds; a failed delete skips the
            // refresh and the exception message is shown instead.
            await viewModel.RefreshAsync();
        }
        catch (Exception exception)
        {
            await DialogService.ShowAsync("Delete organization", exception.Message);
        }
    }

    /// <summary>
    /// These buttons have no Command, so their click handlers run the commands and then close the
    /// editor themselves.
    /// </summary>
    Task ShowManagementGroupEditorAsync(OrganizationsViewModel vm, bool editing)
    {
        var save = new Button { Content = "Save" };
        var delete = new Button { Content = "Remove", IsVisible = editing };
        // Management groups have no open flag on the view model, so the editor closes once Save or
        // Remove has run; the outcome shows in OuStatus on the page.
        save.Click += async (_, _) =>
        {
            // ExecuteAsync is awaited so the window stays open until the save has finished and
            // OuStatus is set.
            await vm.SaveOrganizationalUnitCommand.ExecuteAsync(null);
            (TopLevel.GetTopLevel(save) as Window)?.Close();
        };
        delete.Click += async (_, _) =>
        {
            await vm.DeleteOrganizationalUnitCommand.ExecuteAsync(null);
            (TopLevel.GetTopLevel(delete) as Window)?.Close();
        };
        // The parent is picked by the name the grid shows; "(none)" stands for no parent. A repeated
        // name gets a numeric suffix from 2, so every group stays reachable. The group being edited
        // is not offered as its own parent.
        var parentMap = new Dictionary<string, string> { ["(none)"] = "" };
        foreach (var group in vm.OrganizationalUnits.Where(x => x != vm.SelectedOrganizationalUnit))
        {
            var label = group.DisplayName;
            // Two groups named "Sales" appear as "Sales" and "Sales (2)", and a third as "Sales
            // (3)". A group named "(none)" becomes "(none) (2)", because that label is already
            // taken.
            for (var suffix = 2; parentMap.ContainsKey(label); suffix++) label = group.DisplayName + " (" + suffix + ")";
            parentMap[label] = group.ManagementGroupId;
        }
        // The combo box gets a list of the labels taken now, so groups added while the editor is
        // open are not offered.
        var parent = new ComboBox { ItemsSource = parentMap.Keys.ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        // With no matching id, FirstOrDefault returns a default pair whose Key is null, so the
        // selection falls back to "(none)". The match ignores case.
        parent.SelectedItem = parentMap.FirstOrDefault(x => string.Equals(x.Value, vm.OuParentManagementGroupId, StringComparison.OrdinalIgnoreCase)).Key ?? "(none)";
        // Each label maps back to its group id; choosing "(none)" writes an empty parent id.
        parent.SelectionChanged += (_, _) => { if (parent.SelectedItem is string label) vm.OuParentManagementGroupId = parentMap[label]; };
        var form = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                CreateField("Management Group name", BoundTextBox(nameof(vm.OuDisplayName))),
                CreateField("Parent Management Group", parent),
                CreateField("Group head", BoundTextBox(nameof(vm.OuOwnerEmail))),
                CreateField("Group administrators", BoundTextBox(nameof(vm.OuAdministratorEmails))),
                CreateField("Members (one per line)", BoundTextBox(nameof(vm.OuMemberEmails), multiline: true)),
                CreateField("Inherited Google Groups", BoundTextBox(nameof(vm.OuGoogleGroupEmails), multiline: true)),
                CreateField("Direct-only Google Groups", BoundTextBox(nameof(vm.OuDirectOnlyGoogleGroupEmails), multiline: true)),
                BoundCheckBox("Sync this Management Group to Core", nameof(vm.OuSyncToCore)),
                StatusText(nameof(vm.OuStatus))
            }
        };
        // No open flag is passed, so closing this window never runs a cancel command.
        return ShowGovernanceEditorAsync(vm, editing ? "Edit Management Group" : "Add Management Group", form, save, delete, null);
    }

    Task ShowGenericIdEditorAsync(OrganizationsViewModel vm, bool editing)
    {
        // With Command set, the button is enabled only while the command's CanExecute returns
        // true.
        var save = new Button { Content = "Save", Command = vm.SaveGenericIdCommand };
        var delete = new Button { Content = "Remove", Command = vm.DeleteGenericIdCommand, IsVisible = editing };
        var form = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                CreateField("Account email", BoundTextBox(nameof(vm.GenericIdEmail))),
                CreateField("Display name", BoundTextBox(nameof(vm.GenericIdDisplayName))),
                CreateField("Owner", BoundTextBox(nameof(vm.GenericIdOwnerEmail))),
                CreateField("Management Group (WAT)", BoundTextBox(nameof(vm.GenericIdManagementGroup))),
                CreateField("Validation frequency (days)", BoundTextBox(nameof(vm.GenericIdValidationFrequencyDays))),
                CreateField("Optional shutdown date", BoundDatePicker(nameof(vm.GenericIdShutdownCalendarDate))),
                CreateField("Status", BoundStatusComboBox(nameof(vm.GenericIdStatus))),
                CreateField("Purpose", BoundTextBox(nameof(vm.GenericIdPurpose), multiline: true)),
                CreateField("Notes", BoundTextBox(nameof(vm.GenericIdNotes), multiline: true)),
                StatusText(nameof(vm.GenericIdPageStatus))
            }
        };
        // This window closes when IsGenericIdEditorOpen turns false, and closing it first runs
        // CancelGenericIdEditCommand.
        return ShowGovernanceEditorAsync(vm, editing ? "Edit Generic ID" : "Add Generic ID", form, save, delete,
            (nameof(vm.IsGenericIdEditorOpen), () => vm.IsGenericIdEditorOpen, vm.CancelGenericIdEditCommand));
    }

    Task ShowFreelancerEditorAsync(OrganizationsViewModel vm, bool editing)
    {
        var save = new Button { Content = "Save", Command = vm.SaveFreelancerCommand };
        var delete = new Button { Content = "Remove", Command = vm.DeleteFreelancerCommand, IsVisible = editing };
        var form = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                CreateField("Account email", BoundTextBox(nameof(vm.FreelancerEmail))),
                CreateField("Display name", BoundTextBox(nameof(vm.FreelancerDisplayName))),
                CreateField("Assigned PM", BoundTextBox(nameof(vm.FreelancerPmEmail))),
                CreateField("Management Group (WAT)", BoundTextBox(nameof(vm.FreelancerManagementGroup))),
                CreateField("Start date", BoundDatePicker(nameof(vm.FreelancerStartCalendarDate))),
                CreateField("Expected deactivation date", BoundDatePicker(nameof(vm.FreelancerDeactivationCalendarDate))),
                CreateField("Status", BoundStatusComboBox(nameof(vm.FreelancerStatus))),
                CreateField("Purpose", BoundTextBox(nameof(vm.FreelancerPurpose), multiline: true)),
                CreateField("Notes", BoundTextBox(nameof(vm.FreelancerNotes), multiline: true)),
                StatusText(nameof(vm.FreelancerPageStatus))
            }
        };
        // This window closes when IsFreelancerEditorOpen turns false, and closing it first runs
        // CancelFreelancerEditCommand.
        return ShowGovernanceEditorAsync(vm, editing ? "Edit Freelancer" : "Add Freelancer", form, save, delete,
            (nameof(vm.IsFreelancerEditorOpen), () => vm.IsFreelancerEditorOpen, vm.CancelFreelancerEditCommand));
    }

    /// <summary>
    /// Shows an editor window bound to the view model. An editor with an open flag closes when the
    /// view model clears it (after a save) and cancels the edit when the window is closed first.
    /// </summary>
    async Task ShowGovernanceEditorAsync(
        OrganizationsViewModel vm,
        string title,
        Control form,
        Button save,
        Button delete,
        (string Property, Func<bool> IsOpen, IRelayCommand Cancel)? openFlag)
    {
        // Without an owning window the editor is not shown and the task completes at once.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var close = new Button { Content = "Close" };
        // DataContext is the view model, so the property names bound in the form resolve against
        // it.
        var window = new Window
        {
            Title = title,
            Width = 640,
            Height = 680,
            DataContext = vm,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new DockPanel
            {
                Margin = new Avalonia.Thickness(24),
                Children =
                {
                    new StackPanel
                    {
                        // The button row docks to the bottom; the scroll viewer is added last and
                        // fills the remaining space.
                        [DockPanel.DockProperty] = Dock.Bottom,
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { delete, close, save }
                    },
                    new ScrollViewer { Content = form, Margin = new Avalonia.Thickness(0, 0, 0, 16) }
                }
            }
        };
        close.Click += (_, _) => window.Close();
        if (openFlag is { } flag)
        {
            void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                // Only a change to the named flag counts, and only a change to false closes the
                // window.
                if (args.PropertyName == flag.Property && !flag.IsOpen())
                {
                    window.Close();
                }
            }

            vm.PropertyChanged += OnViewModelChanged;
            window.Closed += (_, _) =>
            {
                // The handler is removed before Cancel runs, so a cancel that clears the flag does
                // not call Close on a window that has already closed.
                vm.PropertyChanged -= OnViewModelChanged;
                // The flag is still set only when the window closed without a save clearing it, so
                // the edit is cancelled.
                if (flag.IsOpen())
                {
                    flag.Cancel.Execute(null);
                }
            };
        }

        // The caller's task completes only after the window has closed.
        await window.ShowDialog(owner);
    }

    static TextBox BoundTextBox(string property, bool multiline = false) =>
        new()
        {
            [!TextBox.TextProperty] = new Binding(property) { Mode = BindingMode.TwoWay },
            AcceptsReturn = multiline,
            MinHeight = multiline ? 70 : 0,
            TextWrapping = multiline ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap
        };

    static CheckBox BoundCheckBox(string content, string property) =>
        new()
        {
            Content = content,
            [!CheckBox.IsCheckedProperty] = new Binding(property) { Mode = BindingMode.TwoWay }
        };

    /// <summary>
    /// This is not static because it attaches the instance handler
    /// GovernanceDatePicker_PointerWheelChanged to each picker.
    /// </summary>
    CalendarDatePicker BoundDatePicker(string property)
    {
        var picker = new CalendarDatePicker
        {
            [!CalendarDatePicker.SelectedDateProperty] = new Binding(property) { Mode = BindingMode.TwoWay },
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        picker.PointerWheelChanged += GovernanceDatePicker_PointerWheelChanged;
        return picker;
    }

    /// <summary>
    /// Every status combo box shares the GovernanceStatusOptions list; the selection is written
    /// back to the bound property.
    /// </summary>
    static ComboBox BoundStatusComboBox(string property) =>
        new()
        {
            ItemsSource = OrganizationsViewModel.GovernanceStatusOptions,
            [!ComboBox.SelectedItemProperty] = new Binding(property) { Mode = BindingMode.TwoWay },
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

    /// <summary>
    /// The default one-way binding is kept; the status line shows view model messages and does not
    /// edit them.
    /// </summary>
    static TextBlock StatusText(string property) =>
        new()
        {
            [!TextBlock.TextProperty] = new Binding(property),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brush.Parse("#667085")
        };

    /// <summary>
    /// The card layouts built in code (ItemTemplateBuilders) become the item templates of the page lists.
    /// </summary>
    void ConfigureItemTemplates()
    {
        DelegationReviewList.ItemTemplate = CodeBuiltTemplate(ItemTemplateBuilders.BuildMailboxDelegationRow);
        AccountActionItemsList.ItemTemplate = CodeBuiltTemplate(ItemTemplateBuilders.BuildAccountActionItemCard);
        ActionCenterMentionsList.ItemTemplate = CodeBuiltTemplate(ItemTemplateBuilders.BuildActionCenterMentionCard);
        CoreAutomationApprovalsList.ItemTemplate = CodeBuiltTemplate(ItemTemplateBuilders.BuildPendingOperationCard);
        FailedCoreAutomationList.ItemTemplate = CodeBuiltTemplate(ItemTemplateBuilders.BuildFailedOperationCard);
    }

    /// <summary>
    /// build receives a null service provider, so builders must not use it. The item is not passed
    /// to build; the card reaches its data through bindings on the DataContext the list gives it.
    /// </summary>
    static Avalonia.Controls.Templates.FuncDataTemplate<object> CodeBuiltTemplate(Func<IServiceProvider, object> build) =>
        new((_, _) => (Control)build(null!));
}
