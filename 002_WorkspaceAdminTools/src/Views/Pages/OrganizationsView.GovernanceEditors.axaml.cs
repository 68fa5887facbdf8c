/*
 * Builds three modal editor windows in code for the organizations page: one for an OU's governance
 * settings and membership, one for a generic service identity and one for a freelancer. Each
 * editor reads its starting values from the OrganizationsViewModel held in DataContext and lays
 * out controls in a StackPanel inside a ScrollViewer. On Save, each editor copies the control
 * values back onto view-model properties and then awaits the view model's save method. The OU
 * editor keeps staged state in local variables that its nested local functions and event handlers
 * share until the dialog closes: a case-insensitive member set, member rows and pending member
 * moves. The generic ID and freelancer editors push text edits to the view model as they happen,
 * and they close when the view model reports its editor-open flag as false.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.DataViz;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Every control, staged collection and handler below is local to this call. Each opening of
    /// the editor therefore starts from node's values and the view model's current collections.
    /// After the dialog closes, only what was written to or executed on the view model remains.
    /// </summary>
    private async void OpenGovernanceEditorAsync(CloudOrganizationalUnitGovernance node, string syncReconcileReportForDashboard)
    {
        // The editor needs an OrganizationsViewModel as DataContext; any other type makes this
        // cast throw InvalidCastException before a window is created.
        var vm = (OrganizationsViewModel)DataContext!;
        var win = new Window { Title = "Governance: " + node.DisplayName, Width = 1020, Height = 820, CanResize = true };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(0), Spacing = 8 };
        // When a reconcile report is passed, each non-empty line becomes a title row at the top of
        // the dialog, followed by a one-pixel border as a divider. A blank or whitespace-only
        // report adds nothing.
        if (!string.IsNullOrWhiteSpace(syncReconcileReportForDashboard))
        {
            foreach (var line in (syncReconcileReportForDashboard ?? "").Split('\n'))
            {
                // Splitting on '\n' leaves a trailing '\r' from CRLF text, so it is trimmed here.
                // Lines that end up empty are skipped; "A\r\nB\r\n" gives rows "A" and "B" and
                // drops the final empty piece.
                var t = line.TrimEnd('\r');
                if (t.Length > 0)
                {
                    panel.Children.Add(EditorTitleBar.UI.Pages.OrganizationsView.MonoSectionTitle(t));
                }
            }

            panel.Children.Add(new Border
            {
                BorderBrush = ResolveThemeBrush("AppBorderStrongBrush", WorkspaceAdminTools.Views.Themes.LineGray),
                BorderThickness = new Avalonia.Thickness(1),
                Margin = new Avalonia.Thickness(0, 0, 0, 2)
            });
        }

        var name = new TextBox { Text = node.DisplayName, Watermark = "Name" };
        // parentLabels pairs each display label with a management group id, and parentMap turns a
        // chosen label back into an id at save time. ToDictionary throws if two labels are equal
        // when case is ignored.
        var parentLabels = BuildOrgUnitEditorParentLabels(vm);
        var parentMap = parentLabels.ToDictionary(x => x.Label, x => x.ManagementGroupId, StringComparer.OrdinalIgnoreCase);
        // The picker starts on the label whose id matches the node's current parent, ignoring
        // case. If no label carries that id, the raw parent id text is used as the initial label.
        var parentLabel = parentLabels.FirstOrDefault(x => string.Equals(x.ManagementGroupId, node.ParentManagementGroupId, StringComparison.OrdinalIgnoreCase))?.Label ?? node.ParentManagementGroupId;
        string? initialOuTopLevelRequiredMessage = null;
        // The depth passed is one less than the node's ChildDepth and never below zero: ChildDepth
        // 3 gives 2, while 0 and 1 both give 0. A non-null out message is shown later, under the
        // Name and Parent row, as a danger-coloured note.
        var parentBox = CreateOrganizationsOuParentPicker(vm, parentLabels, Math.Max(node.ChildDepth - 1, 0), parentLabel, node.ManagementGroupId, out initialOuTopLevelRequiredMessage);
        // The owner box offers the account governance email suggestions but also accepts typed
        // text. At save a selected string wins, and otherwise the typed Text is used.
        var head = new ComboBox { ItemsSource = vm.AccountGovernanceEmailSuggestions, IsTextSearchEnabled = true, Text = node.OwnerEmail, Watermark = "Head / owner email" };
        // Administrators and both group lists start as one email per line. Save passes their raw
        // text to the view model; only the group lists are split again when the save is checked.
        var admins = new TextBox { Text = string.Join(Environment.NewLine, node.AdministratorEmails), Watermark = "Administrator emails", AcceptsReturn = true, Height = 150 };
        var linkedGroups = new TextBox { Text = string.Join(Environment.NewLine, node.GoogleGroupEmails), Watermark = "Linked Google group emails", AcceptsReturn = true, Height = 130, TextWrapping = TextWrapping.Wrap };
        var directOnlyGroups = new TextBox { Text = string.Join(Environment.NewLine, node.DirectOnlyGoogleGroupEmails), Watermark = "Direct-only Google group emails", AcceptsReturn = true, Height = 120, TextWrapping = TextWrapping.Wrap };
        var members = new HashSet<string>(node.MemberEmails, StringComparer.OrdinalIgnoreCase);
        // allUsers starts empty and is only handed to BuildMemberControlPanel below.
        var allUsers = new ObservableCollection<WorkspaceAdminTools.Core.Models.DirectoryUser>();
        // userCache is the view model's Users collection itself, read on every picker refresh, so
        // the eligible list reflects whatever it holds at that moment.
        var userCache = vm.Users;
        var memberSearch = OrganizationsPageControls.CreateMemberOrganizationPicker(vm.AccountGovernanceEmailSuggestions);
        var memberSearchNote = StyledText("Pick a person from Account governance directory emails to add them to this OU.", 11, Foreground("AppForegroundMutedBrush", Colors.Gray));
        var memberLoadingText = StyledText("Loading user directory...", 11, Foreground("AppForegroundMutedBrush", Colors.Gray));
        // eligibleMemberUsers and eligibleMemberLabels are kept index-aligned, so label i
        // describes user i. RefreshMemberPicker and SelectedMemberEmails both rely on this
        // pairing.
        var eligibleMemberUsers = new ObservableCollection<WorkspaceAdminTools.Core.Models.DirectoryUser>();
        var eligibleMemberLabels = new ObservableCollection<string>();
        // The multi-select list shows the label strings. Its selection is turned back into emails
        // by running EmailRegex over each selected item's text.
        var memberList = OrganizationsPageControls.CreateMemberOrganizationMultiSelectList();
        var memberCountText = StyledText("0 members staged for removal", 11, Foreground("AppForegroundMutedBrush", Colors.Gray));
        var modeMemberText = StyledText("OU members: 0 users, 0 service accounts.", 11, Foreground("AppForegroundMutedBrush", Colors.Gray));
        var modeMemberBorder = new Border
        {
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(8, 6),
            Child = modeMemberText
        };
        // isMembershipGraphOpen becomes true once the graph toggle has been checked, and debounced
        // graph rebuilds are skipped until then. The timer's 450 ms interval sets how long a
        // queued rebuild waits after a membership edit.
        var isMembershipGraphOpen = false;
        var membershipGraphRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        // This stays null until InitializeMembershipGraphPanel runs, which happens just before
        // BuildMembershipGraph receives it. The graph is therefore built with an empty
        // case-insensitive dictionary.
        Dictionary<string, OrganizationMemberAccountKind>? membershipGraphKinds = null;
        // The toggle starts from node.SyncToCore. It drives the mode hints and the sync note
        // panel, and Save stores its state as OuSyncToCore.
        var syncToCore = new ToggleButton { IsChecked = node.SyncToCore, Content = "Sync this OU from Cloud Core and push membership changes" };
        var memberSyncPreviewList = new ListBox { Height = 220 };
        var memberSyncPreviewSummary = StyledText("", 11, Foreground("AppForegroundMutedBrush", Colors.Gray));
        // Created lazily by UpdateMemberSyncPreviewPanel the first time the preview applies.
        StackPanel? memberSyncPreviewPanel = null;
        var syncNoteText = StyledText("", 11, Foreground("AppForegroundMutedBrush", Colors.Gray));
        var syncNoteBorder = new Border
        {
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(8, 6),
            Child = syncNoteText
        };
        StackPanel? syncPreviewPanel = null;

        // Recomputes the membership hint texts from the view model's selected OU, the list
        // selection and the sync toggle. Every edit path calls it so the counts and banner stay
        // current.
        void UpdateModeHints()
        {
            {
                // The count line is always refreshed, for example "2 on pending removal | 3
                // selected in list". The pending count comes from the view model's selected OU,
                // not from node.
                var o = vm.SelectedOrganizationalUnit;
                var pr = o?.PendingRemovedMemberEmails?.Count ?? 0;
                var selN = memberList.SelectedItems?.Count ?? 0;
                memberCountText.Text = pr + " on pending removal  |  " + selN + " selected in list";
            }

            // Outside the local-hybrid mock UI, or whenever the mode is live, only the count line
            // is shown and the banner is cleared and hidden. In the mock UI the count line is
            // hidden and the banner text and colours are chosen by the sync toggle.
            if (OperatingModePolicy.IsLive() || !OperatingModePolicy.IsLocalHybridMockUi())
            {
                memberCountText.IsVisible = true;
                modeMemberText.Text = "";
                modeMemberBorder.IsVisible = false;
            }
            else
            {
                memberCountText.IsVisible = false;
                var o = vm.SelectedOrganizationalUnit;
                var n = memberList.SelectedItems?.Count ?? 0;
                // The last Core member sync time is converted from UTC to local time and formatted
                // as yyyy-MM-dd HH:mm. With no recorded sync the suffix reads "never".
                var lastSync = o?.LastMemberSyncUtc is { } utc
                    ? " | last Core member sync: " + utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                    : " | last Core member sync: never";
                if (syncToCore.IsChecked == true)
                {
                    modeMemberText.Text =
                        "Local-Hybrid fixture mock. Sync-linked OU mock membership only. Compare and push runs on Account governance. CAUTION: Edits always stage only." +
                        lastSync +
                        " | move targets: " + n + " selected.";
                    modeMemberBorder.IsVisible = true;
                    // Linked and unlinked OUs get different fixed background and border brushes,
                    // so the two banner texts can be told apart.
                    modeMemberBorder.Background = Brush.Parse("#FFF8F1E5");
                    modeMemberBorder.BorderBrush = Brush.Parse("#FFE9C46A");
                }
                else
                {
                    modeMemberText.Text =
                        "Local-Hybrid fixture mock. Unlinked OU: staging manual membership only (no Core scan). Pending moves will apply to JSON fixtures only. CAUTION: Edits only stage changes." +
                        lastSync +
                        " | move targets: " + n + " selected.";
                    modeMemberBorder.IsVisible = true;
                    modeMemberBorder.Background = Brush.Parse("#FFF3F8F5");
                    modeMemberBorder.BorderBrush = Brush.Parse("#FF9FD6B3");
                }
            }
        }

        // Rebuilds the eligible-people list from the search text and the current user cache,
        // keeping whatever was selected before.
        void RefreshMemberPicker()
        {
            // The query is trimmed and lower-cased. The matching below also ignores case, so the
            // lower-casing does not change which users match.
            var query = (memberSearch.Text ?? "").Trim().ToLowerInvariant();
            // The selection is captured before the lists are cleared, because clearing and
            // reassigning ItemsSource drops it. It is restored below by email.
            var seed = RememberedMemberListSelectionEmails();
            eligibleMemberUsers.Clear();
            foreach (var u in userCache.Where(x =>
                !members.Contains(x.PrimaryEmail)
                && (string.IsNullOrWhiteSpace(query)
                    || x.PrimaryEmail.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || x.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))).OrderBy(x => x.PrimaryEmail))
            {
                eligibleMemberUsers.Add(u);
            }

            eligibleMemberLabels.Clear();
            foreach (var x in eligibleMemberUsers)
            {
                // Each label reads "email | display name", with " | Suspended" appended for
                // suspended users. EmailRegex later pulls the email back out of this text.
                eligibleMemberLabels.Add(x.PrimaryEmail + " | " + x.DisplayName + (x.IsSuspended ? " | Suspended" : ""));
            }

            memberList.ItemsSource = eligibleMemberLabels;

            // Selection is restored for users whose email is in seed. List Contains compares
            // exactly, so the email must match the regex-extracted text including case.
            memberList.SelectedItems?.Clear();
            for (var i = 0; i < eligibleMemberUsers.Count; i++)
            {
                if (seed.Contains(eligibleMemberUsers[i].PrimaryEmail))
                {
                    memberList.SelectedItems?.Add(eligibleMemberLabels[i]);
                }
            }

            // Ends by refreshing the hints, since the selection count may have changed.
            UpdateModeHints();
        }

        // Returns the emails of the selected eligible people, ordered by the position of their
        // items in the current selection.
        List<string> SelectedMemberEmails()
        {
            var output = new List<string>();
            if (memberList.SelectedItems is null)
            {
                return output;
            }

            var items = memberList.SelectedItems.Cast<object>().ToList();
            var displayMatchOrder = 0;
            // Maps each email found in a selected item to that item's position in the selection.
            // If the same email appears twice, it keeps its later position.
            var ochEmailFound = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                var text = item?.ToString() ?? "";
                var m = EditorTitleBar.UI.Pages.OrganizationsView.EmailRegex.Match(text);
                if (m.Success)
                {
                    ochEmailFound[m.Value.Trim()] = displayMatchOrder;
                }

                displayMatchOrder++;
            }

            // Picks eligible users whose label is selected or whose email was found, then orders
            // them by selection position. Users matched only by label sort last with int.MaxValue,
            // and the stable OrderBy keeps their email order. For example, selection ["b@x | B",
            // "a@x | A"] gives {b@x:0, a@x:1} and output [b@x, a@x].
            eligibleMemberUsers.Select((x, i) => (worker: x, i)).Where(t => items.Contains(eligibleMemberLabels[t.i]) || ochEmailFound.ContainsKey(t.worker.PrimaryEmail))
                .OrderBy(t =>
                {
                    return ochEmailFound.TryGetValue(t.worker.PrimaryEmail, out var ordI) ? ordI : int.MaxValue;
                })
                .ToList()
                .ForEach(p =>
                {
                    // Skips an email already in the output, ignoring case.
                    if (!output.Contains(p.worker.PrimaryEmail, StringComparer.OrdinalIgnoreCase))
                    {
                        output.Add(p.worker.PrimaryEmail);
                    }
                });
            // If no selected item matched an eligible user, the emails are taken straight from the
            // selected item texts instead. Picks that are absent from the current eligible list
            // can still be added this way.
            if (output.Count is 0)
            {
                foreach (var item in items)
                {
                    var text = item?.ToString() ?? "";
                    var m = EditorTitleBar.UI.Pages.OrganizationsView.EmailRegex.Match(text);
                    if (m.Success && !output.Contains(m.Value.Trim(), StringComparer.OrdinalIgnoreCase))
                    {
                        output.Add(m.Value.Trim());
                    }
                }
            }

            return output;
        }

        // Extracts an email from every selected item, in selection order with duplicates kept.
        // Items with no match yield an empty string and are dropped. Unlike SelectedMemberEmails,
        // it does not check the eligible users.
        List<string> RememberedMemberListSelectionEmails()
        {
            return (memberList.SelectedItems ?? new List<object>()).Cast<object>().Select((o) => EditorTitleBar.UI.Pages.OrganizationsView.EmailRegex.Match(o?.ToString() ?? "").Value).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        }

        // Moves staged while the dialog is open. They are filled by the verification continuation
        // and applied only after a save that passes the check in the Save handler.
        var pendingMoves = new List<OrganizationMemberMove>();
        // One row per member the node had on opening, keyed by email ignoring case. Remove looks
        // rows up here, and the visual map menu receives this dictionary.
        var memberRows = new Dictionary<string, MemberRow>(StringComparer.OrdinalIgnoreCase);
        var memberGroup = new StackPanel { Spacing = 4 };
        // Rows are built only from node's original members, sorted by email. People added later
        // through the picker get no row.
        foreach (var email in node.MemberEmails.OrderBy(x => x))
        {
            var row = new MemberRow(email);
            memberRows[email] = row;
            // A row's checked state is mirrored into memberList.SelectedItems, so the selection
            // count shown in the hints includes checked rows.
            row.Toggle.IsCheckedChanged += (_, __) =>
            {
                if (row.Toggle.IsChecked == true)
                {
                    if (memberList.SelectedItems?.Contains(row.Toggle) != true)
                    {
                        memberList.SelectedItems?.Add(row.Toggle);
                    }
                }
                else
                {
                    memberList.SelectedItems?.Remove(row.Toggle);
                }

                UpdateModeHints();
            };

            memberGroup.Children.Add(row.Row);
        }

        var add = new Button { Content = "Add Selected People" };
        // Adds the selected people who are not blank and not yet members. The picker is then
        // refreshed so those people drop out of the eligible list.
        add.Click += (_, __) =>
        {
            {
                foreach (var email in SelectedMemberEmails().Where(x => !string.IsNullOrWhiteSpace(x) && !members.Contains(x)))
                {
                    members.Add(email);
                }

                RefreshMemberPicker();
                MarkEditorDirty();
            }
        };
        var remove = new Button { Content = "Remove Selected People" };
        // Remove acts on the checked member rows, not on the picker's list selection.
        remove.Click += (_, __) =>
        {
            {
                var selected = memberRows.Values.Where(x => x.Toggle.IsChecked == true).Select(x => x.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var email in selected)
                {
                    // Unchecking each row first fires the toggle handlers, which drop it from the
                    // list selection and queue a graph refresh, before the row is forgotten.
                    if (memberRows.TryGetValue(email, out var t))
                        t.Toggle.IsChecked = false;
                    memberRows.Remove(email);
                }

                foreach (var email in selected)
                {
                    members.Remove(email);
                }

                // Row borders are matched by the text of their Tag against the removed emails.
                // ToList collects the matches before RemoveAll changes the children.
                memberGroup.Children.RemoveAll(memberGroup.Children.OfType<Border>().Where(x => selected.Contains(x.Tag?.ToString() ?? "")).ToList());
                RefreshMemberPicker();
                MarkEditorDirty();
            }
        };
        // The hints follow the sync toggle; a second subscription further down keeps the sync note
        // in step.
        syncToCore.IsCheckedChanged += (_, __) => UpdateModeHints();
        // In the local-hybrid mock UI when not live, the banner shows from the start and the sync
        // toggle is hidden. Save then stores the toggle's unchanged starting value.
        if (OperatingModePolicy.IsLocalHybridMockUi() && !OperatingModePolicy.IsLive())
        {
            modeMemberBorder.IsVisible = true;
            syncToCore.IsVisible = false;
        }

        // Save starts disabled if the view model is already busy with an OU operation.
        var save = new Button { Content = "Save", IsEnabled = !vm.IsOuBusy };
        var cancel = new Button { Content = "Cancel" };
        // This button is handled by OnOuPartialDeployVerifyClick, a class member, rather than by
        // the local state built here.
        var preview = new Button { Content = "Plan Partial Deploy + Verify" };
        preview.Click += OnOuPartialDeployVerifyClick;
        var delete = new Button { Content = "Delete OU" };
        // Save sits in column 0 and Cancel in column 2, while the star column pushes Delete in
        // column 4 to the right edge.
        var saveRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,10,Auto,*,Auto"),
            Children =
            {
                save,
                cancel,
                delete,
            },
        };
        Avalonia.Controls.Grid.SetColumn(cancel, 2);
        Avalonia.Controls.Grid.SetColumn(delete, 4);
        save.Click += async (_, __) =>
        {
            // The IsEnabled check, together with disabling the button right away, ignores further
            // clicks while a save is being awaited.
            if (!save.IsEnabled)
            {
                return;
            }

            save.IsEnabled = false;
            try
            {
                vm.OuDisplayName = name.Text ?? "";
                // The parent id is used only when the selected item is a label string found in
                // parentMap. Any other selection saves an empty parent id.
                vm.OuParentManagementGroupId = parentBox.SelectedItem is string assigned && parentMap.TryGetValue(assigned, out var parentId) ? parentId : "";
                vm.OuOwnerEmail = head.SelectedItem as string ?? head.Text ?? "";
                vm.OuAdministratorEmails = admins.Text ?? "";
                // The member set is joined one per line in the HashSet's enumeration order.
                vm.OuMemberEmails = string.Join(Environment.NewLine, members);
                vm.OuGoogleGroupEmails = linkedGroups.Text ?? "";
                vm.OuDirectOnlyGoogleGroupEmails = directOnlyGroups.Text ?? "";
                vm.OuSyncToCore = syncToCore.IsChecked == true;
                await vm.SaveOrganizationalUnitAsync();
                var selected = vm.SelectedOrganizationalUnit;
                if (selected is not null
                    && string.Equals(selected.DisplayName, (name.Text ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(selected.ParentManagementGroupId, vm.OuParentManagementGroupId, StringComparison.OrdinalIgnoreCase)
                    && selected.SyncToCore == vm.OuSyncToCore
                    && selected.GoogleGroupEmails.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals((linkedGroups.Text ?? "")
                        .Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    && selected.DirectOnlyGoogleGroupEmails.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals((directOnlyGroups.Text ?? "")
                        .Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    && selected.MemberEmails.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(members))
                {
                    // Staged moves are applied only after a matching save. The window then closes
                    // only if the view model is no longer busy; otherwise it stays open.
                    if (pendingMoves.Count > 0)
                    {
                        await vm.ApplyManagementGroupMemberMovesAsync(pendingMoves);
                    }

                    if (!vm.IsOuBusy)
                    {
                        win.Close();
                    }
                }
            }
            finally
            {
                // Save is re-enabled only while the window is still shown. After a close the
                // button is left disabled.
                if (win.IsVisible)
                {
                    save.IsEnabled = true;
                }
            }
        };
        // Cancel closes without writing anything to the view model, so all staged edits are
        // dropped.
        cancel.Click += (_, __) => win.Close();
        delete.Click += (_, __) =>
        {
            // Delete runs the view model's command and closes the window at once, without waiting
            // for the deletion to finish.
            vm.DeleteOrganizationalUnitCommand.Execute(null);
            win.Close();
        };

        // Verification starts loading now and is not awaited, so the dialog builds and opens while
        // the load runs.
        var verifyOuTask = vm.LoadMembershipVerificationAsync(node);
        panel.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            Children = { preview }
        });
        if (preview.Parent is Grid tg)
        {
            Avalonia.Controls.Grid.SetColumn(preview, 0);
        }

        // The continuation runs on the synchronization context captured here and ignores a faulted
        // or cancelled load. The posted work checks that the window is still open before touching
        // pendingMoves.
        _ = verifyOuTask.ContinueWith(t =>
        {
            if (!t.IsCompletedSuccessfully)
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                if (!win.IsVisible)
                {
                    return;
                }

                // When the result's OnlyDesktop list is non-empty, its first email is staged as a
                // move into this OU with an empty source. It is added unless an identical move is
                // already staged, so [c@x, d@x] stages one move, for c@x.
                var onlyLocal = t.Result.OnlyDesktop.ToList();
                if (onlyLocal.Count == 0)
                {
                    return;
                }

                if (!pendingMoves.Any(x =>
                        string.Equals(x.WorkerEmail, onlyLocal[0], StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.TargetManagementGroupId, node.ManagementGroupId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.SourceManagementGroupId, string.Empty, StringComparison.OrdinalIgnoreCase)))
                {
                    pendingMoves.Add(OrganizationMemberMove.StagedForRegistrySync(onlyLocal[0], node.ManagementGroupId));
                }
            });
        }, TaskScheduler.FromCurrentSynchronizationContext());

        // Appended now, so this heading appears above the Name and Parent fields that are added
        // later.
        panel.Children.Add(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                OrganizationsPageControls.OuEditorSectionHeading("Close the loop (verify + retry)", Foreground("AppForegroundColor", Colors.White)),
                EditorTitleBar.UI.Pages.OrganizationsView.MonoSectionSubtitle("Desktop OU membership vs Cloud Core directory users by OU scope. Toggle all services on, rerun, or mark this OU save-retry to reconcile quickly."),
            },
        });

        // Shows the member sync preview only when the view model's warning is visible, an OU is
        // selected, and the local-hybrid mock UI is on without live mode. In every other case an
        // existing panel is hidden.
        void UpdateMemberSyncPreviewPanel()
        {
            if (!vm.IsMemberSyncWarningVisible || vm.SelectedOrganizationalUnit is not { } selOu)
            {
                if (memberSyncPreviewPanel is not null)
                {
                    memberSyncPreviewPanel.IsVisible = false;
                }

                return;
            }

            if (!OperatingModePolicy.IsLocalHybridMockUi() || OperatingModePolicy.IsLive())
            {
                if (memberSyncPreviewPanel is not null)
                {
                    memberSyncPreviewPanel.IsVisible = false;
                }

                return;
            }

            var preview = vm.MemberSyncPreview;
            // The list items are refreshed on each call. The panel is built once, when it has no
            // children: it is appended to the end of the main panel then, and the summary text is
            // set only at that point.
            memberSyncPreviewList.ItemsSource = preview.Items.ToList();
            memberSyncPreviewPanel ??= memberSyncPreviewPanel ?? new StackPanel();
            if (memberSyncPreviewPanel.Children.Count == 0)
            {
                memberSyncPreviewSummary.Text = preview.Summary;
                memberSyncPreviewPanel.Children.Add(new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        StyledText("Member sync preview", 11, Foreground("AppForegroundMutedBrush", Colors.Gray)),
                        memberSyncPreviewSummary,
                    },
                });

                memberSyncPreviewPanel.Children.Add(memberSyncPreviewList);
                panel.Children.Add(memberSyncPreviewPanel);
            }
        }

        UpdateMemberSyncPreviewPanel();

        // Outside the mock UI, the sync note shows the view model's SyncModePreview headline with
        // its background and border colours. In the mock UI the note and any preview panel are
        // hidden.
        void UpdateSyncNotePanel()
        {
            if (OperatingModePolicy.IsLocalHybridMockUi() && !OperatingModePolicy.IsLive())
            {
                syncNoteText.Text = "";
                syncNoteBorder.IsVisible = false;
                if (syncPreviewPanel is { } synPanel)
                {
                    synPanel.IsVisible = false;
                }

                return;
            }

            var previewVm = vm.SyncModePreview;
            // On the first call outside the mock UI, the note border is wrapped under a heading
            // and appended to the main panel. Later calls only restyle it.
            if (syncNoteBorder.Parent is null)
            {
                panel.Children.Add(new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        StyledText("OU directory pool sync (Cloud.Core)", 11, Foreground("AppForegroundMutedBrush", Colors.Gray)),
                        syncNoteBorder,
                    },
                });
                syncPreviewPanel = null;
            }

            if (syncPreviewPanel is not null)
            {
                syncPreviewPanel.IsVisible = false;
            }

            syncNoteBorder.IsVisible = true;
            syncNoteBorder.Background = Brush.Parse(previewVm.BackgroundHex);
            syncNoteBorder.BorderBrush = Brush.Parse(previewVm.BorderHex);
            syncNoteText.Text = previewVm.Headline;
        }

        // Initial pass: sets the sync note, fills the picker before the member panel is built, and
        // then ties the note to the sync toggle.
        UpdateSyncNotePanel();
        RefreshMemberPicker();
        syncToCore.IsCheckedChanged += (_, __) => UpdateSyncNotePanel();

        (var memberPanel, var memberSearchParent) = BuildMemberControlPanel(
            allUsers,
            members,
            memberSearch,
            memberSearchNote,
            memberLoadingText,
            eligibleMemberUsers,
            eligibleMemberLabels,
            memberList,
            memberCountText,
            null);
        // If BuildMemberControlPanel placed the loading text inside a StackPanel, that container
        // gets a 6-pixel bottom margin.
        if (memberLoadingText.Parent is StackPanel loadingParent)
        {
            loadingParent.Margin = new Avalonia.Thickness(0, 0, 0, 6);
        }

        var syncRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { syncToCore },
        };
        Avalonia.Controls.Grid.SetColumn(syncToCore, 0);
        var syncControlHost = new StackPanel
        {
            Children =
            {
                syncRow,
            },
        };
        // A control can have only one parent, so the note border is added here only if
        // UpdateSyncNotePanel did not already attach it. That happens in the mock UI, where the
        // border is hidden.
        if (syncNoteBorder.Parent is null)
        {
            syncControlHost.Children.Add(new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    syncNoteBorder,
                },
            });
        }

        if (syncPreviewPanel is not null)
        {
            syncControlHost.Children.Add(syncPreviewPanel);
        }

        // The sync controls sit above the member panel, and the pair is wrapped by
        // MonoMemberManagementScrim before it joins the dialog.
        var memberContent = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                syncControlHost,
                memberPanel,
            },
        };
        var syncPreviewNote = StyledText(
            "Account governance sync checks update which emails appear on this OU's pending removal list and how the global Push to Core digest is built. Marks alone never write Cloud.Core.",
            11,
            Foreground("AppForegroundMutedBrush", Colors.Gray));
        var appGoogleGroupNote = StyledText(
            "AppGoogleGroups_X in Google Groups does not change Workspace Admin Tools.Desktop staging. To change what gets applied, use Account governance sync/push.",
            10,
            Foreground("AppForegroundMutedBrush", Colors.Gray));

        var memberScrim = EditorTitleBar.UI.Pages.OrganizationsView.MonoMemberManagementScrim(memberContent);
        panel.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,150"),
            Children =
            {
                OrganizationsPageControls.OuEditorSectionHeading("Name", Foreground("AppForegroundColor", Colors.Gray)),
                OrganizationsPageControls.OuEditorSectionHeading("Parent", Foreground("AppForegroundColor", Colors.Gray)),
            },
        });
        panel.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,150"),
            Children =
            {
                name,
                parentBox,
            },
        });
        // In the field grid the name takes the star column and the parent picker the fixed
        // 150-pixel column 2.
        Avalonia.Controls.Grid.SetColumn(parentBox, 2);
        // A non-null message from the parent picker is shown as a danger-coloured note under the
        // Name and Parent row.
        if (initialOuTopLevelRequiredMessage is not null)
        {
            panel.Children.Add(new WorkspaceAdminTools.UI.Views.Controls.StackablePanel
            {
                Margin = new Avalonia.Thickness(0, 6, 0, 0),
                Spacing = 3,
                Children =
                {
                    new Border { Height = 1, Background = Foreground("AppBorderBrush", Colors.DimGray) },
                    new TextBlock
                    {
                        Text = initialOuTopLevelRequiredMessage,
                        FontSize = 11,
                        Foreground = Foreground("AppAccentDangerBrush", Colors.OrangeRed),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            });
        }
        // From here the field sections are appended in the order they appear: owner,
        // administrators, members, groups, then notes.
        OrganizationsPageControls.AddLabeledControl(panel, "People owner", "Head/Owner email (one slot only)", head);
        OrganizationsPageControls.AddLabeledControl(panel, "Administrators", "Administrator roster", admins);
        panel.Children.Add(memberScrim);
        OrganizationsPageControls.AddLabeledControl(panel, "Google group membership", "Linked groups (one of many)", linkedGroups);
        OrganizationsPageControls.AddLabeledControl(panel, "Google group membership", "Direct-only groups", directOnlyGroups);
        OrganizationsPageControls.AddLabeledControl(panel, "Sync behavior", "OU-managed groups use these labels", appGoogleGroupNote, Foreground("AppForegroundMutedBrush", Colors.Gray));
        panel.Children.Add(syncPreviewNote);
        // Must run before BuildMembershipGraph so the graph receives a dictionary rather than
        // null.
        InitializeMembershipGraphPanel();
        var graphToggle = EditorTitleBar.UI.Pages.OrganizationsView.MonoOuGraphToggle();

        // BuildMembershipGraph returns the graph control and, through the out parameter, a
        // delegate that rebuilds it. The toggle and the debounced refresh both call that delegate.
        var graphPanel = BuildMembershipGraph(membershipGraphKinds, out var rebuildMembershipGraph);
        var graphContainer = new Border
        {
            Padding = new Avalonia.Thickness(6),
            CornerRadius = new Avalonia.CornerRadius(6),
            BorderThickness = new Avalonia.Thickness(1),
            Child = graphPanel,
            Background = ResolveThemeBrush("AppControlSecondaryBrush", WorkspaceAdminTools.Views.Themes.InputBg),
        };

        bool graphRefreshQueued = false;
        // Debounces graph rebuilds. The first call sets the flag and attaches a one-shot tick
        // handler, and calls made before that tick return early. Three row toggles in quick
        // succession thus lead to a single rebuild, and only if the window is open and the graph
        // has been shown.
        Action queueGraphRefresh = () =>
        {
            if (graphRefreshQueued)
                return;
            graphRefreshQueued = true;
            void OnTick(object? sender, EventArgs args)
            {
                graphRefreshQueued = false;
                membershipGraphRefreshTimer.Tick -= OnTick;
                if (!win.IsVisible || !isMembershipGraphOpen)
                    return;
                rebuildMembershipGraph();
            }

            membershipGraphRefreshTimer.Tick += OnTick;
            membershipGraphRefreshTimer.Start();
        };

        // The visual map menu is built from memberRows, and its add and remove actions both queue
        // a graph refresh.
        var graphActions = OrganizationsPageControls.CreateVisualMapActionBar(
            BuildVisualMapMenu(memberRows, null, onAdd: _ => queueGraphRefresh(), onRemove: _ => queueGraphRefresh()));
        // Checking the toggle marks the graph as open and rebuilds it immediately. Unchecking does
        // nothing here.
        graphToggle.IsCheckedChanged += (_, __) =>
        {
            if (!graphToggle.IsChecked.GetValueOrDefault())
            {
                return;
            }

            isMembershipGraphOpen = true;
            rebuildMembershipGraph();
        };

        // Each member row's toggle also queues a graph refresh, alongside its selection-mirroring
        // handler.
        foreach (var row in memberRows.Values)
        {
            row.Toggle.IsCheckedChanged += (_, __) => queueGraphRefresh();
        }

        panel.Children.Add(EditorTitleBar.UI.Pages.OrganizationsView.MonoGroupGraphGroup(graphToggle, graphActions, graphContainer));

        panel.Children.Add(EditorTitleBar.UI.Pages.OrganizationsView.MonoFooterSaveAndDeleteActions(saveRow));

        // Loads the account governance email suggestions and rebinds the owner box and member
        // search to the loaded list. The loading text is hidden afterwards only if the window is
        // still open.
        async Task LoadAccountGovernanceSuggestionsAsync()
        {
            memberLoadingText.IsVisible = true;
            try
            {
                await vm.EnsureAccountGovernanceSuggestionsAsync();
                head.ItemsSource = vm.AccountGovernanceEmailSuggestions;
                memberSearch.ItemsSource = vm.AccountGovernanceEmailSuggestions;
            }
            finally
            {
                if (win.IsVisible)
                {
                    memberLoadingText.IsVisible = false;
                }
            }
        }

        // Loading starts when the window opens, so suggestions fill in after the dialog is already
        // visible.
        win.Opened += async (_, __) => await LoadAccountGovernanceSuggestionsAsync();
        win.Content = new ScrollViewer { Content = panel };
        // Shows the dialog with this control's top-level window as owner and waits until it
        // closes. The local functions declared below can still be used above, because C# local
        // functions are in scope across their whole enclosing method.
        await win.ShowDialog(TopLevel.GetTopLevel(this) as Window);

        // Marking the editor dirty currently only re-runs UpdateModeHints.
        void MarkEditorDirty()
        {
            UpdateModeHints();
        }

        void InitializeMembershipGraphPanel()
        {
            // ??= keeps an existing dictionary and creates one only when it is still null.
            membershipGraphKinds ??= new Dictionary<string, OrganizationMemberAccountKind>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Opens the generic ID editor for the picked identity. Its fields are bound to the view
    /// model's GenericId properties rather than to the picked object.
    /// </summary>
    private async void OnEditGenericIdentity(GenericIdentityGovernance? picked)
    {
        var vm = (OrganizationsViewModel)DataContext!;
        // Casting a null DataContext yields null, which the vm null check catches. The view
        // model's IsGenericIdEditTargetClick decides whether this click should open the editor at
        // all.
        if (picked is null || vm is null || !vm.IsGenericIdEditTargetClick(picked))
        {
            return;
        }

        var win = new Window { Title = "Edit Generic ID", Width = 880, Height = 760, CanResize = true };
        // Subscribed before the window is built so the view model can close it; the Closed handler
        // unsubscribes.
        vm.PropertyChanged += OnDesktopPropertyChanged!;
        var panel = new StackPanel();
        var email = new ComboBox
        {
            Text = vm.GenericIdEmail,
            IsTextSearchEnabled = true,
            ItemsSource = vm.GenericIdEmailSuggestions,
            Watermark = "service account email",
        };
        var display = new ComboBox
        {
            Text = vm.GenericIdDisplayName,
            IsTextSearchEnabled = true,
            ItemsSource = vm.GenericIdDisplayNameSuggestions,
            Watermark = "display name",
        };
        var ownerBox = new ComboBox
        {
            ItemsSource = vm.GenericIdOwnerEmailSuggestions,
            IsTextSearchEnabled = true,
            Text = vm.GenericIdOwnerEmail,
            Watermark = "owner email",
        };
        string? genericIdMgMessage = null;
        // The management group picker reuses the OU parent labels with depth 0 and an empty id.
        // Its out message is shown at the top of the form.
        var mg = CreateOrganizationsOuParentPicker(vm, BuildOrgUnitEditorParentLabels(vm), 0, vm.GenericIdManagementGroup, "", out genericIdMgMessage);
        var purpose = new TextBox
        {
            AcceptsReturn = true,
            Height = 100,
            Text = vm.GenericIdPurpose,
            TextWrapping = TextWrapping.Wrap,
            Watermark = "purpose / scope",
        };
        var freq = new TextBox { Text = vm.GenericIdValidationFrequencyDays, Watermark = "validation frequency in days" };
        var shutdown = new CalendarDatePicker
        {
            SelectedDate = vm.GenericIdShutdownCalendarDate,
        };
        // Status offers two fixed values. If the view model's status is neither, nothing is
        // selected, and Save then stores "Active".
        var status = new ComboBox
        {
            ItemsSource = new[] { "Active", "Suspended" },
            SelectedItem = vm.GenericIdStatus,
        };
        var notes = new TextBox
        {
            AcceptsReturn = true,
            Height = 90,
            Text = vm.GenericIdNotes,
            TextWrapping = TextWrapping.Wrap,
            Watermark = "notes",
        };
        var save = new Button { Content = "Save" };
        var cancel = new Button { Content = "Cancel" };
        var delete = new Button { Content = "Delete" };
        // Three equal star columns separated by 10-pixel gaps, with each button stretched across
        // its column.
        var saveRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,10,*,10,*"),
            Children =
            {
                save,
                cancel,
                delete,
            },
        };
        save.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        cancel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        delete.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        save.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        cancel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        delete.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Avalonia.Controls.Grid.SetColumn(cancel, 2);
        Avalonia.Controls.Grid.SetColumn(delete, 4);

        // The picker's message, when present, is the first thing in the form.
        if (genericIdMgMessage is not null)
        {
            panel.Children.Add(new WorkspaceAdminTools.UI.Views.Controls.StackablePanel
            {
                Margin = new Avalonia.Thickness(0, 6, 0, 0),
                Spacing = 3,
                Children =
                {
                    new Border { Height = 1, Background = Foreground("AppBorderBrush", Colors.DimGray) },
                    new TextBlock
                    {
                        Text = genericIdMgMessage,
                        FontSize = 11,
                        Foreground = Foreground("AppAccentDangerBrush", Colors.OrangeRed),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            });
        }

        OrganizationsPageControls.AddLabeledControl(panel, "Identity", "Email", email);
        OrganizationsPageControls.AddLabeledControl(panel, "Identity", "Display name", display);
        OrganizationsPageControls.AddLabeledControl(panel, "Ownership", "Owner email", ownerBox);
        OrganizationsPageControls.AddLabeledControl(panel, "Placement", "Management group", mg);
        OrganizationsPageControls.AddLabeledControl(panel, "Details", "Purpose", purpose);
        OrganizationsPageControls.AddLabeledControl(panel, "Governance", "Validation frequency", freq);
        OrganizationsPageControls.AddLabeledControl(panel, "Governance", "Shutdown date", shutdown);
        OrganizationsPageControls.AddLabeledControl(panel, "Access", "Status", status);
        OrganizationsPageControls.AddLabeledControl(panel, "Notes", "Notes", notes);
        panel.Children.Add(saveRow);
        win.Content = new ScrollViewer { Content = panel };

        // Closes the window once the view model reports IsGenericIdEditorOpen as false, so the
        // view model's save and cancel logic can end the dialog. The IsVisible check avoids
        // closing a window that is already gone.
        void OnDesktopPropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(vm.IsGenericIdEditorOpen) && !vm.IsGenericIdEditorOpen && win.IsVisible)
            {
                win.Close();
            }
        }

        // On any close, including the title bar, the handler is removed. If the view model still
        // considers the editor open, the cancel command is run so its state matches the closed
        // window.
        win.Closed += (_, __) =>
        {
            vm.PropertyChanged -= OnDesktopPropertyChanged!;
            if (vm.IsGenericIdEditorOpen)
                vm.CancelGenericIdEditCommand.Execute(null);
        };

        // Each text change is pushed to the view model as it happens, so its GenericId values
        // track the boxes before Save.
        email.PropertyChanged += (_, e) =>
        {
            if (e.Property == ComboBox.TextProperty)
            {
                vm.GenericIdEmail = email.Text ?? "";
            }
        };
        display.PropertyChanged += (_, e) =>
        {
            if (e.Property == ComboBox.TextProperty)
            {
                vm.GenericIdDisplayName = display.Text ?? "";
            }
        };
        ownerBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == ComboBox.TextProperty)
            {
                vm.GenericIdOwnerEmail = ownerBox.Text ?? "";
            }
        };
        mg.PropertyChanged += (_, e) =>
        {
            if (e.Property == ComboBox.TextProperty)
            {
                vm.GenericIdManagementGroup = mg.Text ?? "";
            }
        };

        save.Click += async (_, __) =>
        {
            if (!save.IsEnabled)
            {
                return;
            }

            save.IsEnabled = false;
            try
            {
                vm.GenericIdEmail = email.Text ?? "";
                vm.GenericIdDisplayName = display.Text ?? "";
                vm.GenericIdPurpose = purpose.Text ?? "";
                vm.GenericIdOwnerEmail = ownerBox.Text ?? "";
                // The management group is stored as the selected label string, or the typed text
                // if nothing is selected. Unlike the OU editor, it is not translated to an id
                // here.
                vm.GenericIdManagementGroup = mg.SelectedItem as string ?? mg.Text ?? "";
                vm.GenericIdValidationFrequencyDays = freq.Text ?? "";
                vm.GenericIdShutdownCalendarDate = shutdown.SelectedDate;
                vm.GenericIdStatus = status.SelectedItem?.ToString() ?? "Active";
                vm.GenericIdNotes = notes.Text ?? "";
                // Save does not close the window itself. The dialog closes through
                // OnDesktopPropertyChanged if the save leaves the editor flag false.
                await vm.SaveGenericIdAsync();
            }
            finally
            {
                // Save is re-enabled only if the window is still open after the save.
                if (win.IsVisible)
                {
                    save.IsEnabled = true;
                }
            }
        };
        // Cancel only runs the view model's command. The window closes only if that command raises
        // IsGenericIdEditorOpen as false.
        cancel.Click += (_, __) => vm.CancelGenericIdEditCommand.Execute(null);
        delete.Click += (_, __) =>
        {
            // Delete runs the command and then closes the window regardless of what the command
            // does.
            vm.DeleteGenericIdCommand.Execute(null);
            win.Close();
        };
        await win.ShowDialog(TopLevel.GetTopLevel(this) as Window);
    }

    /// <summary>
    /// Opens the freelancer editor using the same pattern as the generic ID editor. The fields are
    /// bound to the view model's Freelancer properties, with a PM email and start and deactivation
    /// dates.
    /// </summary>
    private async void OnEditFreelancerIdentity(FreelancerGovernance? picked)
    {
        var vm = (OrganizationsViewModel)DataContext!;
        // Returns without opening when nothing is picked, the view model is missing, or the view
        // model rejects the click as an edit target.
        if (picked is null || vm is null || !vm.IsFreelancerEditTargetClick(picked))
            return;

        var win = new Window { Title = "Edit Freelancer", Width = 520, Height = 560, CanResize = true };
        // Subscribed before the window is built so the view model can close the dialog; the Closed
        // handler removes it.
        vm.PropertyChanged += OnDesktopPropertyChanged!;
        var panel = new StackPanel { Spacing = 8 };

        var email = new ComboBox
        {
            Text = vm.FreelancerEmail,
            IsTextSearchEnabled = true,
            ItemsSource = vm.FreelancerEmailSuggestions,
            Watermark = "freelancer mailbox",
        };
        var display = new ComboBox
        {
            Text = vm.FreelancerDisplayName,
            IsTextSearchEnabled = true,
            ItemsSource = vm.FreelancerDisplayNameSuggestions,
            Watermark = "display name",
        };
        var pm = new ComboBox
        {
            Text = vm.FreelancerPmEmail,
            IsTextSearchEnabled = true,
            ItemsSource = vm.FreelancerPmEmailSuggestions,
            Watermark = "project manager directory email",
        };
        string? freelancerMgMessage = null;
        // Same management group picker as the generic ID editor. A non-null out message is shown
        // at the top of the form.
        var mg = CreateOrganizationsOuParentPicker(vm, BuildOrgUnitEditorParentLabels(vm), 0, vm.FreelancerManagementGroup, "", out freelancerMgMessage);
        // Both date pickers carry nullable dates, so an unset start or deactivation date is saved
        // as null.
        var start = new CalendarDatePicker
        {
            SelectedDate = vm.FreelancerStartCalendarDate,
        };
        var deact = new CalendarDatePicker
        {
            SelectedDate = vm.FreelancerDeactivationCalendarDate,
        };
        var purpose = new TextBox { AcceptsReturn = true, Height = 80, Text = vm.FreelancerPurpose, TextWrapping = TextWrapping.Wrap, Watermark = "purpose" };
        // If the view model's status matches neither option, nothing is selected, and Save stores
        // "Active".
        var status = new ComboBox { ItemsSource = new[] { "Active", "Suspended" }, SelectedItem = vm.FreelancerStatus };
        var notes = new TextBox { AcceptsReturn = true, Height = 70, Text = vm.FreelancerNotes, TextWrapping = TextWrapping.Wrap, Watermark = "notes" };
        var save = new Button { Content = "Save" };
        var cancel = new Button { Content = "Cancel" };
        var delete = new Button { Content = "Delete" };
        var saveRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,10,*,10,*"),
            Children =
            {
                save,
                cancel,
                delete,
            },
        };
        save.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        cancel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        delete.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        save.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        cancel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        delete.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Avalonia.Controls.Grid.SetColumn(cancel, 2);
        Avalonia.Controls.Grid.SetColumn(delete, 4);

        if (freelancerMgMessage is not null)
        {
            panel.Children.Add(new WorkspaceAdminTools.UI.Views.Controls.StackablePanel
            {
                Margin = new Avalonia.Thickness(0, 6, 0, 0),
                Spacing = 3,
                Children =
                {
                    new Border { Height = 1, Background = Foreground("AppBorderBrush", Colors.DimGray) },
                    new TextBlock
                    {
                        Text = freelancerMgMessage,
                        FontSize = 11,
                        Foreground = Foreground("AppAccentDangerBrush", Colors.OrangeRed),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            });
        }

        OrganizationsPageControls.AddLabeledControl(panel, "Freelancer", "Email", email);
        OrganizationsPageControls.AddLabeledControl(panel, "Freelancer", "Display name", display);
        OrganizationsPageControls.AddLabeledControl(panel, "PM", "PM email", pm);
        OrganizationsPageControls.AddLabeledControl(panel, "Placement", "Management group", mg);
        OrganizationsPageControls.AddLabeledControl(panel, "Dates", "Start", start);
        OrganizationsPageControls.AddLabeledControl(panel, "Dates", "Deactivation", deact);
        OrganizationsPageControls.AddLabeledControl(panel, "Details", "Purpose", purpose);
        OrganizationsPageControls.AddLabeledControl(panel, "Access", "Status", status);
        OrganizationsPageControls.AddLabeledControl(panel, "Notes", "Notes", notes);
        panel.Children.Add(saveRow);
        win.Content = new ScrollViewer { Content = panel };

        // Closes the dialog once the view model reports IsFreelancerEditorOpen as false while the
        // window is still showing.
        void OnDesktopPropertyChanged(object s, PropertyChangedEventArgs ev)
        {
            if (ev.PropertyName == nameof(vm.IsFreelancerEditorOpen) && !vm.IsFreelancerEditorOpen && win.IsVisible)
            {
                win.Close();
            }
        }

        // Unsubscribes on close and cancels the view model's edit if it still considers the editor
        // open, for example after a title-bar close.
        win.Closed += (_, __) =>
        {
            vm.PropertyChanged -= OnDesktopPropertyChanged!;
            if (vm.IsFreelancerEditorOpen)
                vm.CancelFreelancerEditCommand.Execute(null);
        };

        // Text edits in the four combo boxes are pushed to the view model as they happen.
        email.PropertyChanged += (_, e) =>
        {
            if (e.Property == ComboBox.TextProperty)
            {
                vm.FreelancerEmail = email.Text ?? "";
            }
        };
        display.PropertyChanged += (_, e) =>
        {
            if (e.Property == ComboBox.TextProperty)
            {
                vm.FreelancerDisplayName = display.Text ?? "";
            }
        };
        pm.PropertyChanged += (_, e) =>
        {
            if (e.Property == ComboBox.TextProperty)
            {
                vm.FreelancerPmEmail = pm.Text ?? "";
            }
        };
        mg.PropertyChanged += (_, e) =>
        {
            if (e.Property == ComboBox.TextProperty)
            {
                vm.FreelancerManagementGroup = mg.Text ?? "";
            }
        };

        save.Click += async (_, __) =>
        {
            if (!save.IsEnabled)
                return;
            save.IsEnabled = false;
            try
            {
                vm.FreelancerEmail = email.Text ?? "";
                vm.FreelancerDisplayName = display.Text ?? "";
                vm.FreelancerPmEmail = pm.Text ?? "";
                // The selected management group label wins; otherwise the typed text is stored.
                vm.FreelancerManagementGroup = mg.SelectedItem as string ?? mg.Text ?? "";
                vm.FreelancerStartCalendarDate = start.SelectedDate;
                vm.FreelancerDeactivationCalendarDate = deact.SelectedDate;
                vm.FreelancerPurpose = purpose.Text ?? "";
                vm.FreelancerStatus = status.SelectedItem?.ToString() ?? "Active";
                vm.FreelancerNotes = notes.Text ?? "";
                // The window stays open after saving unless the view model clears
                // IsFreelancerEditorOpen, which triggers the close handler.
                await vm.SaveFreelancerAsync();
            }
            finally
            {
                // Save is re-enabled only while the window is still open.
                if (win.IsVisible)
                {
                    save.IsEnabled = true;
                }
            }
        };

        // Cancel relies on the view model's command to clear the editor flag, which in turn closes
        // the window.
        cancel.Click += (_, __) => vm.CancelFreelancerEditCommand.Execute(null);
        delete.Click += (_, __) =>
        {
            // Delete runs the command and closes the window immediately.
            vm.DeleteFreelancerCommand.Execute(null);
            win.Close();
        };
        // Waits for the dialog, owned by this control's top-level window, to close.
        await win.ShowDialog(TopLevel.GetTopLevel(this) as Window);
    }
}
