/*
 * Builds and shows, in code, a modal dialog for adding or editing a Generic ID, with every field
 * seeded from the view model's GenericId properties. The four editable combo boxes get type-ahead
 * behaviour, and each selection or text change puts the typed value into that box's suggestion
 * list and asks the view model to resync the matching field. Save resyncs all four, sets a status
 * message, normalises the fields and writes them back, then closes only if Validate reports no
 * errors. Save and Remove set the window's Tag to true before closing, and every close clears the
 * view model's email-change cache.
 */
namespace WorkspaceAdminTools.Views.Pages {
    using System.Threading.Tasks;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Layout;
    using Avalonia.Media;
    using WorkspaceAdminTools.ViewModels.Pages;
    using WorkspaceAdminTools.Views.Controls;

    public partial class OrganizationsView : UserControl {
        private async Task ShowGenericIdDialogAsync(OrganizationsViewModel vm, bool editing) {
            // Shows nothing and returns at once when this control is not hosted in a Window, since
            // ShowDialog needs a parent window.
            if (TopLevel.GetTopLevel(this) is not Window parent) return;

            var email = new ComboBox {
                Name = "GenericIdEmailComboBox",
                DataContext = vm,
                IsEditable = true,
                ItemsSource = vm.GenericIdEmailSuggestions,
                Text = vm.GenericIdEmail,
                PlaceholderText = "Type a name or email…",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var display = new ComboBox {
                Name = "GenericIdDisplayNameComboBox",
                DataContext = vm,
                IsEditable = true,
                ItemsSource = vm.GenericIdDisplayNameSuggestions,
                Text = vm.GenericIdDisplayName,
                PlaceholderText = "Type a display name…",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var purpose = new TextBox { Text = vm.GenericIdPurpose, AcceptsReturn = true, MinHeight = 60, HorizontalAlignment = HorizontalAlignment.Stretch };
            var ownerBox = new ComboBox {
                Name = "GenericIdOwnerComboBox",
                DataContext = vm,
                IsEditable = true,
                ItemsSource = vm.GenericIdOwnerSuggestions,
                Text = vm.GenericIdOwnerEmail,
                PlaceholderText = "Type a name or email…",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var mg = new ComboBox {
                Name = "GenericIdManagementGroupComboBox",
                DataContext = vm,
                IsEditable = true,
                ItemsSource = vm.GenericIdManagementGroupSuggestions,
                Text = vm.GenericIdManagementGroup,
                PlaceholderText = "Type a Management Group…",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var freq = new TextBox { Text = vm.GenericIdValidationFrequencyDays, HorizontalAlignment = HorizontalAlignment.Stretch };
            var shutdown = new CalendarDatePicker {
                SelectedDate = vm.GenericIdShutdownCalendarDate,
                SelectedDateFormat = CalendarDatePickerFormat.Short,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Marks every wheel event over the date picker as handled, so handlers that ignore
            // handled events, such as the enclosing ScrollViewer's, do not act on it.
            shutdown.PointerWheelChanged += (_, e) => e.Handled = true;
            // This box is not editable, so a stored status that is missing from
            // GovernanceStatusOptions leaves nothing selected, and Save then falls back to
            // "Active".
            var status = new ComboBox { ItemsSource = OrganizationsViewModel.GovernanceStatusOptions, SelectedItem = vm.GenericIdStatus };
            var notes = new TextBox { Text = vm.GenericIdNotes, AcceptsReturn = true, MinHeight = 70, HorizontalAlignment = HorizontalAlignment.Stretch };

            // Type-ahead goes only on the four suggestion boxes; purpose, frequency, notes, status
            // and the date picker are plain controls.
            foreach (var suggestionBox in new[] { email, display, ownerBox, mg }) TypeAheadComboBoxBehavior.Configure(suggestionBox);
            // Only selection and text changes count here. The display-name box's current value is
            // upserted too, so both identity lists hold what is on screen before the view model
            // resyncs with Email as the field that drove the change.
            email.PropertyChanged += (_, e) => {
                if (e.Property != SelectingItemsControl.SelectedValueProperty &&
                    e.Property != SelectingItemsControl.SelectedItemProperty &&
                    e.Property != TextBox.TextProperty) return;
                UpsertIdentitySuggestion(vm.GenericIdEmailSuggestions, email.SelectedValue, email.Text);
                UpsertIdentitySuggestion(vm.GenericIdDisplayNameSuggestions, display.SelectedValue, display.Text);
                vm.SyncGenericIdIdentitySelection(SearchMode.Email);
            };
            // Mirrors the email handler, upserting both identity lists but resyncing with
            // DisplayName as the driving field.
            display.PropertyChanged += (_, e) => {
                if (e.Property != SelectingItemsControl.SelectedValueProperty &&
                    e.Property != SelectingItemsControl.SelectedItemProperty &&
                    e.Property != TextBox.TextProperty) return;
                UpsertIdentitySuggestion(vm.GenericIdDisplayNameSuggestions, display.SelectedValue, display.Text);
                UpsertIdentitySuggestion(vm.GenericIdEmailSuggestions, email.SelectedValue, email.Text);
                vm.SyncGenericIdIdentitySelection(SearchMode.DisplayName);
            };
            // The owner and management-group handlers touch only their own suggestion list and
            // their own sync method.
            ownerBox.PropertyChanged += (_, e) => {
                if (e.Property != SelectingItemsControl.SelectedValueProperty &&
                    e.Property != SelectingItemsControl.SelectedItemProperty &&
                    e.Property != TextBox.TextProperty) return;
                UpsertIdentitySuggestion(vm.GenericIdOwnerSuggestions, ownerBox.SelectedValue, ownerBox.Text);
                vm.SyncGenericIdOwnerSelection();
            };
            mg.PropertyChanged += (_, e) => {
                if (e.Property != SelectingItemsControl.SelectedValueProperty &&
                    e.Property != SelectingItemsControl.SelectedItemProperty &&
                    e.Property != TextBox.TextProperty) return;
                UpsertIdentitySuggestion(vm.GenericIdManagementGroupSuggestions, mg.SelectedValue, mg.Text);
                vm.SyncGenericIdManagementGroupSelection();
            };

            var win = new Window {
                Title = editing ? "Edit Generic ID" : "Add Generic ID",
                Width = 760,
                Height = 610,
                MinWidth = 680,
                MinHeight = 560,
                CanResize = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Keeps the dialog title in step with HasGenericIdEmailChanges, adding "  *" while it
            // is true, for example "Edit Generic ID  *".
            vm.PropertyChanged += (_, e) => {
                if (e.PropertyName == nameof(OrganizationsViewModel.HasGenericIdEmailChanges)) win.Title = (editing ? "Edit Generic ID" : "Add Generic ID") + (vm.HasGenericIdEmailChanges ? "  *" : "");
            };
            // Runs on every close path, including Save, Cancel, Remove and the title-bar button,
            // so the cache never outlives the dialog.
            win.Closed += (_, _) => vm.ClearGenericIdEmailChangesCache();

            var save = new Button { Content = "Save", Classes = { "primary" }, MinWidth = 100 };
            var cancel = new Button { Content = "Cancel", MinWidth = 90 };
            // Remove is shown only when editing an existing record.
            var remove = new Button { Content = "Remove", IsVisible = editing, MinWidth = 90 };
            // The four syncs run first so the view model's fields reflect the combo boxes before
            // the required-field checks read them.
            save.Click += async (_, _) => {
                vm.SyncGenericIdIdentitySelection(SearchMode.Email);
                vm.SyncGenericIdIdentitySelection(SearchMode.DisplayName);
                vm.SyncGenericIdOwnerSelection();
                vm.SyncGenericIdManagementGroupSelection();
                // Only the first missing field is reported. For example, a blank email gives
                // "Account email is required." whatever else is empty, and all three present gives
                // "". The message by itself does not stop the save; only Validate's errors do.
                vm.Status = string.IsNullOrWhiteSpace(vm.GenericIdEmail) ? "Account email is required." :
                    string.IsNullOrWhiteSpace(vm.GenericIdDisplayName) ? "Display name is required." :
                    string.IsNullOrWhiteSpace(vm.GenericIdOwnerEmail) ? "Owner is required." : "";
                vm.GenericIdEmail = vm.GenericIdEmail?.Trim().ToLowerInvariant() ?? "";
                vm.GenericIdDisplayName = vm.GenericIdDisplayName?.Trim() ?? "";
                vm.GenericIdOwnerEmail = vm.GenericIdOwnerEmail?.Trim().ToLowerInvariant() ?? "";
                // The management group is read from the combo box text, not from the view model,
                // and blank text is stored as null rather than "".
                vm.GenericIdManagementGroup = string.IsNullOrWhiteSpace(mg.Text) ? null : mg.Text.Trim();
                // The plain controls are copied back unvalidated. The frequency stays a string,
                // and a missing shutdown date becomes "" instead of a formatted date.
                vm.GenericIdPurpose = purpose.Text ?? ""; vm.GenericIdValidationFrequencyDays = freq.Text ?? ""; vm.GenericIdNotes = notes.Text ?? ""; vm.GenericIdStatus = status.SelectedItem as string ?? "Active"; vm.GenericIdShutdownDate = shutdown.SelectedDate is { } shutdownDate ? OrganizationsViewModel.FormatLastCheckedDate(shutdownDate) : "";
                // On any error the handler returns and leaves the dialog open, so the user can
                // correct the fields.
                vm.Validate(); if (vm.Errors.Count > 0) return;
                // Tag is set to true only on Save or Remove; Cancel and the title-bar close leave
                // it unset.
                win.Tag = true; win.Close();
            };
            cancel.Click += (_, _) => win.Close();
            remove.Click += async (_, _) => {
                // The confirmation is parented to this dialog, and declining it leaves the dialog
                // open with nothing removed.
                if (!await OrganizationsWindow.ConfirmRemoveAsync(win, "managed Generic ID", vm.GenericIdDisplayName)) return;
                vm.RemoveGenericId(); win.Tag = true; win.Close();
            };

            // Two equal columns and five auto-sized rows: rows 0 to 3 hold pairs of fields, and
            // row 4 holds the notes across both columns.
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                ColumnSpacing = 16,
                RowSpacing = 10
            };

            AddFormField(grid, 0, 0, "Account email", email);
            AddFormField(grid, 0, 1, "Display name", display);
            AddFormField(grid, 1, 0, "Owner", ownerBox);
            // Bound by name to GenericIdCoreSyncNotice with the view model as DataContext, so the
            // hint under the management group updates live as the view model changes.
            var syncNotice = new TextBlock { DataContext = vm, FontSize = 12, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
            syncNotice.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(vm.GenericIdCoreSyncNotice)));
            AddFormField(grid, 1, 1, "Management Group (WAT)", new StackPanel { Spacing = 5, Children = { mg, syncNotice } });
            AddFormField(grid, 2, 0, "Validation frequency (days)", freq);
            AddFormField(grid, 2, 1, "Optional shutdown date", shutdown);
            AddFormField(grid, 3, 0, "Status", status);
            AddFormField(grid, 3, 1, "Purpose", purpose);
            notes.SetValue(Grid.ColumnSpanProperty, 2);
            var notesPanel = new StackPanel {
                Spacing = 5,
                Children = { FieldLabel("Notes"), notes }
            };
            // The notes panel is placed by hand rather than through AddFormField so it can sit in
            // the last row and span both columns.
            Grid.SetRow(notesPanel, 4);
            Grid.SetColumnSpan(notesPanel, 2);
            grid.Children.Add(notesPanel);

            // Horizontal scrolling is off so the form's width follows the window, while vertical
            // scrolling appears only when the window is shorter than the form.
            win.Content = new ScrollViewer {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Avalonia.Thickness(28),
                    Spacing = 16,
                    Children = {
                        new TextBlock { Text = editing ? "Edit Generic ID" : "Add Generic ID", FontSize = 24, FontWeight = FontWeight.SemiBold },
                        grid,
                        new StackPanel {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 8,
                            Children = { remove, cancel, save }
                        }
                    }
                }
            };

            // The returned task completes only after the dialog closes, by whichever path.
            await win.ShowDialog(parent);
        }
    }
}
