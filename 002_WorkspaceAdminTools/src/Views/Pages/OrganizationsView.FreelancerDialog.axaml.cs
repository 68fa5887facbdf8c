/*
 * Builds two modal dialogs in code for the organizations page. The first asks whether to save an
 * organization whose connector verification failed. The second is an Add/Edit Freelancer form
 * whose controls start with the view model's draft values. The form's Save handler turns the
 * current control values into a governance review item. It then either saves locally first or goes
 * straight to an approval gate, and sends the pending entry to the review queue or the holding
 * queue. Two local flags carry state across Save clicks, and the view-model subscription made for
 * the dialog is removed when the window closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Controls;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    /// <summary>
    /// Asks for confirmation before saving an organization whose connector
    /// verification failed. Returns true once the admin explicitly chooses
    /// Configure Anyway.
    /// </summary>
    private async Task<bool> ConfirmConfigureDespiteVerificationAsync(
        Avalonia.Controls.Window owner, string organizationName)
    {
        // Only the Configure Anyway handler sets this to true, so closing the window any other
        // way, including the title-bar close, makes the method return false.
        bool confirmed = false;

        Button continueButton = new()
        {
            Content = "Continue Editing",
            MinWidth = 130
        };
        // The amber background sets this button apart from Continue Editing, the choice that
        // returns false.
        Button configureButton = new()
        {
            Content = "Configure Anyway",
            MinWidth = 140,
            Background = Brush.Parse("#B45309"),
            Foreground = Brushes.White
        };

        // The dialog has a fixed size, is centered on the calling window and gets no taskbar
        // entry.
        Avalonia.Controls.Window confirmationDialog = new()
        {
            Title = "Skip Connector Verification?",
            Width = 540,
            Height = 300,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        continueButton.Click += (_, _) =>
        {
            // This is reset explicitly, so the result is false even though true is never set
            // before this point.
            confirmed = false;
            confirmationDialog.Close();
        };

        configureButton.Click += (_, _) =>
        {
            confirmed = true;
            confirmationDialog.Close();
        };

        // The layout is a heading, the explanation with the organization name, and a right-aligned
        // row holding the two buttons.
        confirmationDialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(28),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Configure without successful verification?",
                        FontSize = 22,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text =
                            $"{organizationName} did not pass its connector verification test. " +
                            "Configure Anyway saves the organization so setup can continue. It does not bypass WAT cloud authorization, " +
                            "credential security, or local configuration validation.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            continueButton,
                            configureButton
                        }
                    }
                }
            }
        };

        // ShowDialog completes only after one of the button handlers or the user closes the
        // window, so confirmed is read after the choice is made.
        await confirmationDialog.ShowDialog(owner);
        return confirmed;
    }

    /// <summary>
    /// Opens an Add/Edit Freelancer dialog bound to the ViewModel's draft fields.
    /// </summary>
    private async Task ShowFreelancerDialogAsync(OrganizationsViewModel vm, bool editing)
    {
        // If this control is not hosted in a Window, no dialog is shown and nothing on the view
        // model is touched.
        if (TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window owner)
        {
            return;
        }

        // These four editable combo boxes get their text once from the view model and their
        // suggestion lists from it, with DataContext set to the view model.
        ComboBox email = new()
        {
            Name = "FreelancerEmailComboBox",
            DataContext = vm,
            IsEditable = true,
            ItemsSource = vm.FreelancerEmailSuggestions,
            Text = vm.FreelancerEmail,
            PlaceholderText = "Type a name or email…",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        ComboBox display = new()
        {
            Name = "FreelancerDisplayNameComboBox",
            DataContext = vm,
            IsEditable = true,
            ItemsSource = vm.FreelancerDisplayNameSuggestions,
            Text = vm.FreelancerDisplayName,
            PlaceholderText = "Type a display name…",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        ComboBox pm = new()
        {
            Name = "FreelancerPmComboBox",
            DataContext = vm,
            IsEditable = true,
            ItemsSource = vm.FreelancerPmSuggestions,
            Text = vm.FreelancerPmEmail,
            PlaceholderText = "Type a name or email…",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        ComboBox mg = new()
        {
            Name = "FreelancerManagementGroupComboBox",
            DataContext = vm,
            IsEditable = true,
            ItemsSource = vm.FreelancerManagementGroupSuggestions,
            Text = vm.FreelancerManagementGroup,
            PlaceholderText = "Type a Management Group…",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // An empty calendar date on the view model leaves the picker blank; Save later falls back
        // to today for an empty deactivation date.
        CalendarDatePicker start = new()
        {
            SelectedDate = vm.FreelancerStartCalendarDate,
            SelectedDateFormat = CalendarDatePickerFormat.Long,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        CalendarDatePicker deact = new()
        {
            SelectedDate = vm.FreelancerDeactivationCalendarDate,
            SelectedDateFormat = CalendarDatePickerFormat.Long,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Wheel events over the date pickers should not scroll the dialog.
        start.PointerWheelChanged += (_, e) => e.Handled = true;
        deact.PointerWheelChanged += (_, e) => e.Handled = true;
        TextBox purpose = new()
        {
            Text = vm.FreelancerPurpose,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Status choices come from the view model's shared option list, and the current status is
        // preselected.
        ComboBox status = new()
        {
            ItemsSource = OrganizationsViewModel.GovernanceStatusOptions,
            SelectedItem = vm.FreelancerStatus
        };
        TextBox notes = new()
        {
            Text = vm.FreelancerNotes,
            AcceptsReturn = true,
            MinHeight = 70,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // DataContext is the view model, so the binding below resolves FreelancerCoreSyncNotice
        // against it and the notice updates while the dialog is open.
        TextBlock syncNotice = new()
        {
            DataContext = vm,
            FontSize = 12,
            Foreground = Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap
        };
        syncNotice.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("FreelancerCoreSyncNotice"));

        // Type-ahead behavior is applied only to the four suggestion boxes, not to the status
        // combo box.
        foreach (ComboBox suggestionBox in new[] { email, display, pm, mg })
        {
            TypeAheadComboBoxBehavior.Configure(suggestionBox);
        }

        // Any property change on these boxes recomputes readiness. The lambdas capture the editing
        // variable, so they see true after the Save handler switches the dialog to edit mode.
        email.PropertyChanged += (_, _) => UpdateCoreSyncReadiness(editing);
        display.PropertyChanged += (_, _) => UpdateCoreSyncReadiness(editing);
        pm.PropertyChanged += (_, _) => UpdateCoreSyncReadiness(editing);
        mg.PropertyChanged += (_, _) => UpdateCoreSyncReadiness(editing);

        Avalonia.Controls.Window win = new()
        {
            Title = editing ? "Edit Freelancer" : "Add Freelancer",
            Width = 760,
            Height = 590,
            MinWidth = 680,
            MinHeight = 540,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The handler is kept in a variable so the same delegate can be detached in the Closed
        // handler; otherwise the view model would keep calling into this dialog after it closes.
        System.ComponentModel.PropertyChangedEventHandler freelancerViewModelPropertyChanged = (_, _) => UpdateCoreSyncReadiness(editing);
        vm.PropertyChanged += freelancerViewModelPropertyChanged;

        // Compact two-column layout.
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 10
        };
        // The first number runs 0 to 3 and the second 0 to 1, matching the grid's first four rows
        // and its two columns.
        AddFormField(grid, 0, 0, "Account email", email);
        AddFormField(grid, 0, 1, "Display name", display);
        AddFormField(grid, 1, 0, "Assigned PM", pm);
        AddFormField(grid, 1, 1, "Management Group (WAT)",
            new StackPanel { Spacing = 5, Children = { mg, syncNotice } });
        AddFormField(grid, 2, 0, "Start date", start);
        AddFormField(grid, 2, 1, "Expected deactivation date", deact);
        AddFormField(grid, 3, 0, "Status", status);
        AddFormField(grid, 3, 1, "Purpose / project", purpose);
        // The notes panel takes the fifth row and spans both columns so the multi-line box uses
        // the full width.
        StackPanel notesPanel = new() { Spacing = 5, Children = { FieldLabel("Notes"), notes } };
        Grid.SetRow(notesPanel, 4);
        Grid.SetColumnSpan(notesPanel, 2);
        grid.Children.Add(notesPanel);

        Button save = new() { Content = "Save", MinWidth = 100 };
        save.Classes.Add("primary");
        Button cancel = new() { Content = "Cancel", MinWidth = 90 };
        // Remove is visible only when editing, until a completed publication switches the dialog
        // to edit mode.
        Button remove = new() { Content = "Remove", IsVisible = editing, MinWidth = 90 };

        // reviewResult becomes true once this click has saved locally and queued the entry, which
        // selects the holding-queue branch below. saveInProgress blocks a second approval pass
        // while one is awaited.
        bool reviewResult = false;
        bool saveInProgress = false;
        save.Click += async (_, _) =>
        {
            // Every status except Paused is approved as Active. For example, Paused gives an
            // approved status of Paused, reason "Paused" and exitingOrganization true; Active
            // gives Active, an empty reason and false.
            string recommendedGovernanceStatus = OrganizationsViewModel.NormalizeGovernanceStatus(status.SelectedItem?.ToString());
            string approvedGovernanceStatus = recommendedGovernanceStatus == OrganizationsViewModel.GovernanceStatusPaused
                ? OrganizationsViewModel.GovernanceStatusPaused
                : OrganizationsViewModel.GovernanceStatusActive;
            string recommendedReason = recommendedGovernanceStatus == OrganizationsViewModel.GovernanceStatusPaused ? "Paused" : string.Empty;
            // Recommended and approved dates are the same picker value, or today if it is empty.
            // The reference id embeds the bool as text, e.g. "WAT-FREELANCER-False-" followed by
            // the record id when adding.
            var reviewItem = BackoffficeSyncReviewQueue.CreateFreelancerGovernanceReviewItem(
                nameText: email.Text,
                displayNameText: display.Text,
                recommendedGovernanceStatus: recommendedGovernanceStatus,
                approvedGovernanceStatus: approvedGovernanceStatus,
                recommendedExpectedDeactivationDate: deact.SelectedDate?.Date ?? DateTime.Today,
                approvedExpectedDeactivationDate: deact.SelectedDate?.Date ?? DateTime.Today,
                approvedStatusReason: recommendedReason,
                approvedReason: recommendedReason,
                exitingOrganization: recommendedGovernanceStatus == OrganizationsViewModel.GovernanceStatusPaused,
                recommendedStatusReason: recommendedReason,
                evidenceText: purpose.Text ?? string.Empty,
                evidenceReferenceId: $"WAT-FREELANCER-{editing}-{vm.FreelancerRecordId}");

            // If the review item cannot become a pending entry, the click ends silently and the
            // error output is discarded.
            if (!BackoffficeSyncReviewQueue.TryCreatePendingEntry(reviewItem, out var pendingEntry, out _))
            {
                return;
            }

            // This looks up queued holding entries for the same scope, record key and operation;
            // it matters only when nothing was typed.
            var pendingForRecord = BackoffficeSyncHoldingQueue.GetPendingForDisplayRecord(
                BackoffficeSyncHoldingQueue.FreelancerGovernanceScope,
                BackoffficeSyncHoldingQueue.RecordKeyFromDisplayText(reviewItem.Name),
                pendingEntry.Operation);
            // There are three outcomes. Typed changes are saved and queued now, then sent for
            // approval. With no changes and nothing pending, the click stops with a notice. With
            // no changes but pending entries, it goes straight to approval.
            bool hasTypedChange = vm.FreelancerRecordHasTypedChanges(editing);
            if (hasTypedChange)
            {
                UpdateFreelancerCoreSyncNotice("Are you sure you wish to publish or update this Freelancer? Select 'Yes' to continue.", Brushes.DodgerBlue);

                var templateDraft = vm.BuildFreelancerTemplateDraft(editing);
                var record = vm.FreelancerRecordFromDraft(templateDraft);
                // A draft with neither email nor display name yields no record; the error is shown
                // and nothing is saved.
                if (record is null)
                {
                    vm.LastError = "Please enter an account email or display name before saving this Freelancer.";
                    return;
                }

                // Save the reviewed Add Freelancer draft first. Mapping/proposal work
                // must never force the administrator to restart administratively complete data entry.
                vm.SaveFreelancerFromDraft(templateDraft);
                // When editing this is always true; when adding it depends on whether the
                // just-saved draft can be found among saved freelancers.
                bool savedForRecord = editing || vm.TryFindSavedFreelancerMatch(record, out _);
                var savedStatusPanelMessage = vm.BuildFreelancerSavedLocallyStatusMessage(record.AccountEmail, savedForRecord);
                // With a non-Active status and no governance proposal prepared, the item goes to
                // the review queue. With Active status, && skips the proposal call and the entry
                // goes to the holding queue under the trimmed name.
                if (status.SelectedItem!.ToString() != OrganizationsViewModel.GovernanceStatusActive
                    && !vm.TryPrepareFreelancerGovernanceProposal(record, reviewItem, savedStatusPanelMessage, out _, out _, out _))
                {
                    BackoffficeSyncReviewQueue.EnqueuePending(reviewItem);
                }
                else
                {
                    BackoffficeSyncHoldingQueue.EnqueuePending(
                        BackoffficeSyncHoldingQueue.FreelancerGovernanceScope,
                        reviewItem.Name.Trim(),
                        pendingEntry.Operation,
                        pendingEntry.PayloadJson,
                        pendingEntry.DisplayRecord,
                        pendingEntry.TriggerSource,
                        pendingEntry.OperationScope);
                }

                // Non-Active statuses get the governance savepoint message. Gold marks a record
                // found as saved, dim gray one that was not.
                var statusPanelMessage = status.SelectedItem!.ToString() != OrganizationsViewModel.GovernanceStatusActive
                    ? vm.BuildFreelancerGovernanceSavepointStatusMessage(record.AccountEmail, reviewItem.ExitingOrganization, savedForRecord)
                    : vm.BuildFreelancerSavedLocallyStatusMessage(record.AccountEmail, savedForRecord);
                var statusTone = savedForRecord
                    ? Avalonia.Media.Brushes.Gold
                    : Avalonia.Media.Brushes.DimGray;
                vm.UpdateFooterStatus(statusPanelMessage, statusTone);
                // Execution continues to the approval gate below, where this flag selects the
                // branch that removes the entry just queued.
                reviewResult = true;
            }
            else if (!pendingForRecord.Any())
            {
                UpdateFreelancerCoreSyncNotice("No data changes. Please verify changes and retry if you intended to configure this freelancer.", Brushes.DodgerBlue);
                return;
            }
            else
            {
                UpdateFreelancerCoreSyncNotice("Are you sure you wish to review and save pending changes? Select 'Yes' to continue.", Brushes.DodgerBlue);
            }

            // The typed-change branch above runs before this check, so a click during a pending
            // approval can still save and queue again before stopping here.
            if (saveInProgress)
            {
                var saveMessage = "Saving Freelancer... Retrying governance check. Please wait and select 'Yes' to apply everything.";
                UpdateFreelancerCoreSyncNotice(saveMessage, Brushes.DodgerBlue);
                return;
            }

            // This is set before the await so clicks made while the approval dialog is open return
            // at the check above; the finally block clears it on every exit.
            saveInProgress = true;

            try
            {
                // The draft is rebuilt here because the typed-change branch may already have saved
                // the earlier one.
                var templateDraft = vm.BuildFreelancerTemplateDraft(editing);
                // An accepted admin confirmation is the publication gate, not a
                // post-save safeguard. It must precede saving the reviewed draft so
                // no test or live WAT bundle leaves until the change was accepted.
                if (!await RequestFreelancerPublicationApprovalAsync(vm, win, reviewItem))
                {
                    // Declining leaves the dialog open; anything saved or queued earlier in this
                    // click stays as it is.
                    vm.UpdateFooterStatus(
                        "Freelancer publication was cancelled. Saved Local Changes and the reviewed recommendation are retained for a later retry.",
                        Avalonia.Media.Brushes.Gold);
                    return;
                }

                var record = vm.FreelancerRecordFromDraft(templateDraft);

                if (record is null)
                {
                    vm.LastError = "Please enter an account email or display name before saving this Freelancer.";
                    return;
                }

                // Reached without a local save in this click, when no typed change but a pending
                // entry for the record exists. It saves the recommendation state and the draft,
                // starts core sync loading, queues the entry and closes the dialog.
                if (!reviewResult)
                {
                    SaveGovernanceRecommendationState(vm, record, editing);
                    bool savedForRecord = editing || vm.TryFindSavedFreelancerMatch(record, out _);

                    vm.SaveFreelancerFromDraft(templateDraft);
                    vm.BeginFreelancerCoreSyncLoading(record);
                    // savedForRecord is recomputed after the save so that a newly added record is
                    // found; the value from before the save is discarded.
                    savedForRecord = editing || vm.TryFindSavedFreelancerMatch(record, out _);
                    var reviewStatusPanelMessage = vm.BuildFreelancerSavedLocallyStatusMessage(record.AccountEmail, savedForRecord);
                    if (status.SelectedItem!.ToString() != OrganizationsViewModel.GovernanceStatusActive
                        && !vm.TryPrepareFreelancerGovernanceProposal(record, reviewItem, reviewStatusPanelMessage, out _, out _, out _))
                    {
                        BackoffficeSyncReviewQueue.EnqueuePending(reviewItem);
                    }
                    else
                    {
                        BackoffficeSyncHoldingQueue.EnqueuePending(
                            BackoffficeSyncHoldingQueue.FreelancerGovernanceScope,
                            reviewItem.Name.Trim(),
                            pendingEntry.Operation,
                            pendingEntry.PayloadJson,
                            pendingEntry.DisplayRecord,
                            pendingEntry.TriggerSource,
                            pendingEntry.OperationScope);
                    }

                    var statusPanelMessage = status.SelectedItem!.ToString() != OrganizationsViewModel.GovernanceStatusActive
                        ? vm.BuildFreelancerGovernanceSavepointStatusMessage(record.AccountEmail, reviewItem.ExitingOrganization, savedForRecord)
                        : vm.BuildFreelancerSavedLocallyStatusMessage(record.AccountEmail, savedForRecord);
                    var statusTone = savedForRecord ? Avalonia.Media.Brushes.Gold : Avalonia.Media.Brushes.DimGray;
                    vm.UpdateFooterStatus(statusPanelMessage, statusTone);
                    // Closing also runs the Closed handler that detaches the view-model
                    // subscription.
                    win.Close();
                }
                else
                {
                    // This removes the holding entry queued earlier in this click, matched by
                    // scope, trimmed name, operation and payload, and saves the draft again.
                    BackoffficeSyncHoldingQueue.RemovePending(
                        BackoffficeSyncHoldingQueue.FreelancerGovernanceScope,
                        reviewItem.Name.Trim(),
                        pendingEntry.Operation,
                        pendingEntry.PayloadJson);
                    vm.SaveFreelancerFromDraft(templateDraft);
                    // Refresh the dialog in place so the full provision task is visible immediately.
                    editing = true;
                    vm.BeginFreelancerCoreSyncLoading(record);
                    win.Title = "Edit Freelancer";
                    remove.IsVisible = true;
                    // Notes become read-only and disabled once the dialog switches to edit mode.
                    notes.IsReadOnly = true;
                    notes.IsEnabled = false;
                }
            }
            finally
            {
                // Runs on every return and exception after the flag was set, so the next Save
                // click is never blocked for good.
                saveInProgress = false;
            }
        };
        // Cancel only closes the window; anything a Save click already saved or queued stays in
        // place.
        cancel.Click += (_, _) => win.Close();
        remove.Click += async (_, _) =>
        {
            // When no record can be built, the removal confirmation is skipped and removal goes
            // ahead with the email box text.
            var removeRecord = vm.FreelancerRecordFromDraft(vm.BuildFreelancerTemplateDraft(editing));
            if (removeRecord is not null && !await ConfirmFreelancerCorePublicationAsync(vm, win, removeRecord, deleteMode: true))
            {
                vm.UpdateFooterStatus(
                    "Freelancer removal was cancelled. The saved local record, governance state, sync status, and audit entry were not changed.",
                    Avalonia.Media.Brushes.Gold);
                return;
            }

            // The record to remove is identified by the email box's current text, not by the built
            // record.
            vm.RemoveSelectedFreelancer(email.Text);
            win.Close();
        };

        // Horizontal scrolling is disabled so the star columns shrink to the window width, and
        // vertical scrolling appears only when the form is taller than the window.
        win.Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Avalonia.Thickness(28),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = editing ? "Edit Freelancer" : "Add Freelancer", FontSize = 24, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    grid,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { remove, cancel, save }
                    }
                }
            }
        };
        // This detaches the handler added before the window was built, so later view-model changes
        // no longer reach this dialog's controls.
        win.Closed += (_, _) => vm.PropertyChanged -= freelancerViewModelPropertyChanged;
        // The method completes only after the window closes, whether by Save, Cancel, Remove or
        // the title bar.
        await win.ShowDialog(owner);
    }
}
