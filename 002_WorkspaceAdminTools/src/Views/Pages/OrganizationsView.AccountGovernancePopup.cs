/*
 * Builds and opens a modal editor for one organizational unit's account governance: display name,
 * head, parent administrators, parent group, linked and direct-access-only groups, and a managed
 * member list. All state is local to ShowAccountGovernancePopup and captured by its lambdas. The
 * members collection, the pendingMoves map, the editing flag and the toolbar grid are shared by
 * helpers such as refreshMembers, clearPendingFor and updateMoveToolbar. The popup opens
 * read-only. Edit shows the member search and the toolbar, whose Add, Remove and Move buttons
 * change members and stage moves per destination path. The head and member boxes filter the view
 * model's email suggestions as text is typed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Converters;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Helpers;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Client;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Dashboard;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView
{
    /// <summary>
    /// Field values come from governance. Parent choices, suggestions, move targets and the linked
    /// group come from the page's view model. ShowDialog is not awaited, so this method returns as
    /// soon as the dialog opens.
    /// </summary>
    private void ShowAccountGovernancePopup(AccountGovernanceSummary governance)
    {
        var win = new Window
        {
            Title = "Account Governance",
            Width = 760,
            Height = 860,
            MinWidth = 640,
            MinHeight = 620,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // When DataContext is not an OrganizationsViewModel, a fresh instance is used, so parent
        // changes and lookups go to that new object rather than to the page's.
        var vm = this.DataContext as OrganizationsViewModel ?? new OrganizationsViewModel();
        var name = DesignSystem.FormInput("Display name");
        name.Text = governance.OrganizationalUnitName ?? "";

        var admins = DesignSystem.FormInput("Parent administrator emails (comma or line separated)");
        admins.Text = string.Join(Environment.NewLine, governance.ParentAdminEmails ?? new List<string>());

        // This ItemsSource is the full suggestion list; it is replaced below by a filtered
        // collection that follows the typed text.
        var head = new ComboBox
        {
            Width = 360,
            IsEditable = true,
            ItemsSource = vm.AccountGovernanceEmailSuggestions,
            Text = governance.HeadEmail ?? ""
        };


        var parent = new ComboBox { Width = 360 };
        // Maps visible labels to management group ids, compared case-insensitively; "(none)" maps
        // to an empty id.
        var parentMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        parentMap["(none)"] = "";
        foreach (var x in vm.OuParentChoices)
        {
            var label = string.IsNullOrWhiteSpace(x.DisplayName) ? x.Path : x.DisplayName + " — " + x.Path;
            // Repeated labels get a numbered suffix starting at 2, because suffix is incremented
            // before use: three choices labelled "Sales — /Sales" become "Sales — /Sales", "Sales
            // — /Sales (2)" and "Sales — /Sales (3)".
            int suffix = 1;
            var baseLabel = label;
            while (parentMap.ContainsKey(label)) label = baseLabel + " (" + ++suffix + ")";
            parentMap[label] = x.Id;
        }
        parent.ItemsSource = parentMap.Keys.ToList();
        // Selects the label whose id matches the view model's current parent id. With no match,
        // FirstOrDefault returns a default pair whose Key is null, so the first label, "(none)",
        // is used.
        parent.SelectedItem = parentMap.FirstOrDefault(x => string.Equals(x.Value, vm.OuParentManagementGroupId, StringComparison.OrdinalIgnoreCase)).Key ?? parentMap.Keys.First();
        // Changes are written to the view model immediately, not when the dialog is saved; a label
        // not in the map writes an empty id.
        parent.SelectionChanged += (_, _) => vm.OuParentManagementGroupId = parent.SelectedItem is string l && parentMap.TryGetValue(l, out var id) ? id : "";
        var linkedGroups = DesignSystem.FormInput("Email addresses, one per line");
        // Only the first managed group's email is filled in, although the prompt asks for one
        // address per line.
        linkedGroups.Text = vm.ManagedGroupGovernance.FirstOrDefault()?.WorkspaceGroupEmail ?? "";

        var directOnlyGroups = DesignSystem.FormInput("Separate multiple email addresses with commas");
        directOnlyGroups.MinHeight = 140;
        directOnlyGroups.Text = string.Join(", ", governance.DirectAccessOnlyGroups ?? new List<string>());

        var status = new TextBlock { Classes = { "muted" } };

        // Students/teachers/staff management
        var members = new ObservableCollection<string>(governance.ManagedMembers ?? new List<string>());
        var memberCount = new TextBlock { Classes = { "section-title" } };
        // Each row is a CheckBox whose Tag holds its email; the handlers below keep the checkbox
        // state and the ListBox multi-selection in step.
        var memberList = new ListBox { SelectionMode = SelectionMode.Multiple, MinHeight = 180 };
        ScrollViewer.SetHorizontalScrollBarVisibility(memberList, ScrollBarVisibility.Disabled);
        var memberRows = new ObservableCollection<CheckBox>();
        memberList.ItemsSource = memberRows;
        var moveTarget = new ComboBox { Width = 300 };
        var moveTargetsByLabel = new Dictionary<string, CloudOrganizationalUnitGovernance>(StringComparer.OrdinalIgnoreCase);
        Grid moveToolbar = null!;
        bool editing = false;
        var memberSearch = new ComboBox { Width = 360, IsEditable = true, ItemsSource = vm.AccountGovernanceEmailSuggestions };

        // Returns up to 50 suggestions that contain the query, ignoring case; an empty or
        // whitespace query returns the first 50.
        Func<string, ObservableCollection<string>> suggestionsFor = query =>
        {
            var search = (query ?? "").Trim();
            return new ObservableCollection<string>(vm.AccountGovernanceEmailSuggestions
                .Where(x => search.Length == 0 || x.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Take(50));
        };
        var headSuggestions = suggestionsFor(head.Text ?? "");
        head.ItemsSource = headSuggestions;
        var memberSuggestions = suggestionsFor(memberSearch.Text ?? "");
        memberSearch.ItemsSource = memberSuggestions;
        // Refills the existing target collection instead of assigning a new one, so the combo box
        // keeps its ItemsSource and sees the change through collection notifications. The dropdown
        // opens only when text is typed and at least one suggestion matches.
        Action<ComboBox, ObservableCollection<string>> refreshSuggestions = (box, target) =>
        {
            var search = (box.Text ?? "").Trim();
            var matches = vm.AccountGovernanceEmailSuggestions
                .Where(x => search.Length == 0 || x.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Take(50).ToArray();
            target.Clear();
            foreach (var email in matches) target.Add(email);
            if (search.Length > 0 && target.Count > 0) box.IsDropDownOpen = true;
        };
        // Runs on every change to the Text property, which includes typing in the editable box.
        head.PropertyChanged += (_, args) =>
        {
            if (args.Property == ComboBox.TextProperty) refreshSuggestions(head, headSuggestions);
        };
        memberSearch.PropertyChanged += (_, args) =>
        {
            if (args.Property == ComboBox.TextProperty) refreshSuggestions(memberSearch, memberSuggestions);
        };
        // N0 adds culture group separators, so 1234 members show as "1,234 members" under an
        // English culture.
        Action updateCount = () => memberCount.Text = $"{members.Count:N0} members";
        Action updateMoveToolbar = () =>
        {
            // moveToolbar is assigned later, so this guard lets the action run before the grid
            // exists; the toolbar shows whenever edit mode is on.
            if (moveToolbar is not null)
                moveToolbar.IsVisible = editing;
        };
        // Reads emails from the Tag of each selected row and drops blanks and case-insensitive
        // duplicates. Returns an empty array when SelectedItems is null.
        Func<string[]> selectedMemberEmails = () => memberList.SelectedItems?.OfType<CheckBox>()
            .Select(x => x.Tag as string)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? Array.Empty<string>();
        // Rebuilds every row from members in case-insensitive order. Selected emails are read
        // before the rows are cleared, because clearing discards the old rows and their selection.
        // A new row starts checked if its email was selected.
        Action refreshMembers = () =>
        {
            var selectedEmails = selectedMemberEmails().ToHashSet(StringComparer.OrdinalIgnoreCase);
            memberRows.Clear();
            foreach (var email in members.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var row = new CheckBox
                {
                    Content = email,
                    Tag = email,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    IsChecked = selectedEmails.Contains(email),
                };
                // A click on the checkbox mirrors its new state into the ListBox selection. A row
                // is added only if it is not already selected, so it never appears there twice.
                row.Click += (_, _) =>
                {
                    if (row.IsChecked == true)
                    {
                        if (memberList.SelectedItems?.Contains(row) != true)
                            memberList.SelectedItems?.Add(row);
                    }
                    else
                        memberList.SelectedItems?.Remove(row);
                    updateMoveToolbar();
                };
                memberRows.Add(row);
            }
        };
        // The reverse direction: when the selection changes by clicking a row, each checkbox is
        // set to match.
        memberList.SelectionChanged += (_, _) =>
        {
            foreach (var row in memberRows)
                row.IsChecked = memberList.SelectedItems?.Contains(row) == true;
            updateMoveToolbar();
        };
        refreshMembers(); updateCount();
        // Lists every unit except the one selected in the view model, sorted by display name, with
        // the path as the label when the name is blank. A label already taken gets " — " plus the
        // path appended: two units named "Staff" show as "Staff" and "Staff — /B/Staff".
        Action refreshMoveTargets = () =>
        {
            moveTargetsByLabel.Clear();
            string currentPath = vm.SelectedOrganizationalUnit?.OrganizationalUnitPath ?? "";
            foreach (var item in vm.OrganizationalUnits
                .Where(x => !string.Equals(x.OrganizationalUnitPath, currentPath, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                string label = string.IsNullOrWhiteSpace(item.DisplayName) ? item.OrganizationalUnitPath : item.DisplayName;
                if (moveTargetsByLabel.ContainsKey(label)) label += " — " + item.OrganizationalUnitPath;
                moveTargetsByLabel[label] = item;
            }
            moveTarget.ItemsSource = moveTargetsByLabel.Keys.ToArray();
        };
        refreshMoveTargets();

        // Moves are staged per destination path. A pending add or move cancels the other
        // pending operation for the same member.
        var pendingMoves = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Removes the email from every staged destination, ignoring case, and then drops any
        // destination left empty. The keys are copied with ToArray because entries are removed
        // during the loop.
        Action<string> clearPendingFor = email =>
        {
            foreach (var list in pendingMoves.Values) list.RemoveAll(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase));
            foreach (var path in pendingMoves.Where(x => x.Value.Count == 0).Select(x => x.Key).ToArray()) pendingMoves.Remove(path);
        };

        var addButton = DesignSystem.SecondaryButton("Add Member(s)");
        var removeButton = DesignSystem.SecondaryButton("Remove Selected");
        addButton.Click += (_, _) =>
        {
            var chosen = ((memberSearch.SelectedItem as string) ?? memberSearch.Text ?? "").Trim();
            if (chosen.Length > 0)
            {
                clearPendingFor(chosen);
                if (!members.Contains(chosen, StringComparer.OrdinalIgnoreCase)) members.Add(chosen);
            }
            memberSearch.SelectedItem = null;
            memberSearch.Text = "";
            refreshMembers(); updateCount(); updateMoveToolbar();
        };
        // Each removed email also loses any staged move. members.Remove uses default equality, and
        // it matches here because row tags hold the exact strings stored in members.
        removeButton.Click += (_, _) =>
        {
            foreach (var selected in selectedMemberEmails().ToArray())
            {
                clearPendingFor(selected);
                members.Remove(selected);
            }
            refreshMembers(); updateCount(); updateMoveToolbar();
        };
        var moveBtn = DesignSystem.SecondaryButton("Move Selected");
        moveBtn.Click += (_, _) =>
        {
            if (moveTarget.SelectedItem is not string label || !moveTargetsByLabel.TryGetValue(label, out var target)) return;
            var selected = selectedMemberEmails();
            if (selected.Length == 0) return;
            foreach (var email in selected)
            {
                clearPendingFor(email);
                if (!pendingMoves.TryGetValue(target.OrganizationalUnitPath, out var list)) { list = new(); pendingMoves[target.OrganizationalUnitPath] = list; }
                if (!list.Contains(email, StringComparer.OrdinalIgnoreCase)) list.Add(email);
                members.Remove(email);
            }
            refreshMembers(); updateCount(); updateMoveToolbar();
        };

        // Columns hold, in order, the 180-wide destination picker, a 1-pixel separator, Move and
        // Remove in the remaining width, and Add in an auto-sized column.
        moveToolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("180,1,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        moveToolbar.Children.Add(moveTarget);
        var actionSeparator = new Border { Width = 1, Margin = new Thickness(10, 0, 10, 0), Background = DesignSystem.PanelBorderBrush, Opacity = .55 };
        Grid.SetColumn(actionSeparator, 1);
        moveToolbar.Children.Add(actionSeparator);
        var selectedActionPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        selectedActionPanel.Children.Add(moveBtn);
        selectedActionPanel.Children.Add(removeButton);
        Grid.SetColumn(selectedActionPanel, 2);
        moveToolbar.Children.Add(selectedActionPanel);

        var toolbarTrailingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(toolbarTrailingPanel, 3);
        toolbarTrailingPanel.Children.Add(addButton);
        moveToolbar.Children.Add(toolbarTrailingPanel);

        var editPanelToggleButton = new Button
        {
            Content = "Edit",
            Margin = new Thickness(6,0,0,0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var saveOuButton = DesignSystem.PrimaryButton("Save Changes");
        var cancelEditPanelButton = DesignSystem.SecondaryButton("Cancel");
        cancelEditPanelButton.IsVisible = false;

        var popupScroll = new ScrollViewer { Content = new StackPanel { Spacing = 10 }, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, MaxHeight = 640 };
        StackPanel popupContent = (StackPanel)popupScroll.Content!;
        Grid popupGrid = new()
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 18
        };

        var memberLoadingText = new TextBlock { Text = $"Loading directory members at {DesignSystem.TimestampPrefix()}...", Classes = { "muted" }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0), IsVisible = false };
        memberLoadingText.Margin = new Thickness(4, 2, 0, 0);

        var memberListPanel = new StackPanel { Spacing = 8 };
        memberListPanel.Children.Add(memberCount);
        memberListPanel.Children.Add(memberSearch);
        memberListPanel.Children.Add(memberLoadingText);
        memberListPanel.Children.Add(memberList);
        Grid.SetColumn(memberListPanel, 0);
        popupGrid.Children.Add(memberListPanel);

        var infoPanel = new StackPanel { Spacing = 10, Width = 382 };
        infoPanel.Classes.Add("card-surface");
        infoPanel.Children.Add(name);
        infoPanel.Children.Add(head);
        infoPanel.Children.Add(admins);
        infoPanel.Children.Add(parent);
        infoPanel.Children.Add(linkedGroups);
        infoPanel.Children.Add(directOnlyGroups);
        infoPanel.Children.Add(status);
        Grid.SetColumn(infoPanel, 1);
        popupGrid.Children.Add(infoPanel);

        // Read-only state by default: members may be viewed, not modified.
        memberSearch.IsVisible = false;
        saveOuButton.IsEnabled = false;

        // Turns edit mode on. The Contains check keeps the toolbar from being added to the panel
        // twice.
        editPanelToggleButton.Click += (_, _) =>
        {
            editing = true;
            if (!memberListPanel.Children.Contains(moveToolbar)) memberListPanel.Children.Add(moveToolbar);
            cancelEditPanelButton.IsVisible = true;
            editPanelToggleButton.IsEnabled = false;
            saveOuButton.IsEnabled = true;
            memberSearch.IsVisible = true;
            updateMoveToolbar();
        };

        // Leaves edit mode and removes the toolbar. Members, staged moves and field text are not
        // changed.
        cancelEditPanelButton.Click += (_, _) =>
        {
            editing = false;
            if (memberListPanel.Children.Contains(moveToolbar)) memberListPanel.Children.Remove(moveToolbar);
            memberSearch.IsVisible = false;
            cancelEditPanelButton.IsVisible = false;
            editPanelToggleButton.IsEnabled = true;
            saveOuButton.IsEnabled = false;
            updateMoveToolbar();
        };

        var popup = new Border
        {
            Child = popupScroll,
            Background = DesignSystem.PanelBackgroundWindowBrush,
            BorderBrush = DesignSystem.PanelBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Thickness(18)
        };
        // The same auto-size call runs when the pointer enters and when it leaves, so the window
        // is refitted on each crossing of the panel.
        popup.PointerEntered += (_, _) =>
        {
            JsonPopupAutoSize.ResizeToContent(win, 760, 300, 900, 640);
        };
        popup.PointerExited += (_, _) =>
        {
            JsonPopupAutoSize.ResizeToContent(win, 760, 300, 900, 640);
        };

        popupContent.Children.Add(popupGrid);
        popupContent.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children = { editPanelToggleButton, cancelEditPanelButton, saveOuButton }
        });
        win.Content = popup;
        // App.MainWindow must be set; the dialog is shown without awaiting its result.
        win.ShowDialog(App.MainWindow!);
    }
}
