/*
 * Builds, in code, the modal dialogs the organizations page uses to set up email notifications:
 * the sending account and send-as identity, the notification address, the message templates or
 * recipient list, and delivery tests. Each dialog starts from values held on the shared
 * OrganizationsViewModel. Its buttons write the edited values back into view-model properties
 * before calling the matching async method, because those methods read their input from the
 * properties rather than from arguments. Afterwards the dialog reads status properties from the
 * view model to decide whether to close or to show a message. Dialogs open modally over the window
 * that hosts this control.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    public OrganizationsView()
    {
        // Loads the control's markup, including any controls declared there, before anything else
        // uses them.
        InitializeComponent();
    }

    /// <summary>
    /// Takes the organization from the clicked button's DataContext, so it acts on the row the
    /// button sits in rather than on SelectedOrganization. It does nothing unless both that context
    /// and the view's DataContext have the expected types.
    /// </summary>
    private async void OnCreateNotificationTrial(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.DataContext is OrganizationProfile organization &&
            DataContext is OrganizationsViewModel viewModel)
        {
            await viewModel.CreateNotificationTrialGroupAsync(organization);
        }
    }

    /// <summary>
    /// Opens the send-as dialog for the selected organization; the dialog is built by the lambda
    /// passed to the shared helper below.
    /// </summary>
    private async void OnEnableNotificationsForSelection(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel viewModel)
        {
            return;
        }

        // The helper replaces the dialog's own Title with this string after the factory returns,
        // so this is the caption the user sees.
        await ConfigureSelectedOrganizationalUnitNotificationAsync(
            "Enable email notifications",
            organization =>
            {
                // The factory gets the selected organization; the organization's Domain is used by
                // the Authorize button's authorization link.
                var dialog = new Window
                {
                    Title = "Enable organization email notifications",
                    Width = 780,
                    Height = 560,
                    MinWidth = 700,
                    MinHeight = 500,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                // Three rows: header, expanding form, and a footer whose buttons stay at the
                // bottom.
                var root = new Grid { RowDefinitions = new("Auto,*,Auto"), Margin = new Thickness(18) };
                var header = new StackPanel { Spacing = 14 };
                header.Children.Add(new TextBlock
                {
                    Text = "Configure notification delivery",
                    FontSize = 22,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brush.Parse("#111827")
                });
                header.Children.Add(new TextBlock
                {
                    Text = "WAT reads the user's signed-in Google address automatically. Enter the account that should be used to send email; WAT does not ask for an impossible or redundant credential role.",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });

                // Pre-filled from the view model, so reopening the dialog shows the last saved
                // values; edits only reach the view model when Save is clicked.
                var sendingUser = new TextBox
                {
                    Watermark = "Example: after@example.net",
                    Text = viewModel.NotificationSendingUser
                };
                var sendAs = new TextBox
                {
                    Watermark = "WorkspaceAdminTools-Alerts@example.net",
                    Text = viewModel.NotificationSendAsAddress
                };
                // Shared status line that the Authorize and Save handlers both write to.
                var status = new TextBlock { Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };

                // Content sits on the even rows 0, 2, 4, 6 and 8; the odd rows of 12 or 10 pixels
                // are fixed spacers between them.
                var grid = new Grid
                {
                    RowDefinitions = new("Auto,12,Auto,10,Auto,12,Auto,10,Auto"),
                    ColumnDefinitions = new("210,*")
                };
                grid.Children.Add(new TextBlock { Text = "Service account", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
                // [^1] is the child just added, so each Set call must follow its own Add; a child
                // given no row stays in row 0.
                Grid.SetColumn(grid.Children[^1], 0);
                grid.Children.Add(sendingUser);
                Grid.SetColumn(grid.Children[^1], 1);

                var authorization = new TextBlock
                {
                    Text = NotificationAuthorizationInfo.OpenIamDelegationMessage,
                    Foreground = Brush.Parse("#475467"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                };
                var authorize = new Button { Content = "Authorize with Google", Padding = new Thickness(0, 10), Background = Brush.Parse("#111827"), Foreground = Brushes.White };
                // Builds the Google Admin authorization link and opens it in the system's default
                // handler through shell execute.
                authorize.Click += (_, _) =>
                {
                    try
                    {
                        // Reads the sending user from the view model, which the Save handler
                        // updates; text typed in the box but not yet saved is not used here.
                        var uri = NotificationAuthorizationInfo.BuildGoogleAdminAuthorizationUri(organization.Domain, viewModel.NotificationSendingUser);
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = uri.ToString(),
                            UseShellExecute = true
                        });
                        status.Text = "Google Admin opened. A Workspace Super Admin must review and authorize the Workspace Admin Tools notification client. If authorization was just added or changed, Google may take time to propagate it. Return here afterward and retry Verify Send-As.";
                    }
                    catch (Exception ex)
                    {
                        // Any failure, whether building the link or starting the process, is shown
                        // in the status line instead of leaving the handler.
                        status.Text = "Unable to open Google Admin authorization: " + ex.Message;
                    }
                };

                grid.Children.Add(new TextBlock { Text = "Send-As address", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
                Grid.SetColumn(grid.Children[^1], 0);
                Grid.SetRow(grid.Children[^1], 2);
                grid.Children.Add(sendAs);
                Grid.SetColumn(grid.Children[^1], 1);
                Grid.SetRow(grid.Children[^1], 2);
                grid.Children.Add(new TextBlock
                {
                    Text = "Workspace send-as aliases can receive mail for a domain, but an unmatched alias cannot be used as From: by the Gmail API. This must be a real custom-sender/send-as identity the service account can delegate.",
                    Foreground = Brush.Parse("#667085"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });
                // The explanatory text occupies only the value column, sitting under the Send-As
                // box.
                Grid.SetColumn(grid.Children[^1], 1);
                Grid.SetRow(grid.Children[^1], 4);
                grid.Children.Add(authorization);
                Grid.SetColumn(grid.Children[^1], 0);
                // The authorization message spans both columns, so it can use the full width of
                // the form.
                Grid.SetColumnSpan(grid.Children[^1], 2);
                Grid.SetRow(grid.Children[^1], 6);
                grid.Children.Add(authorize);
                Grid.SetColumn(grid.Children[^1], 1);
                Grid.SetRow(grid.Children[^1], 8);

                var cancel = new Button { Content = "Close", Padding = new Thickness(0, 10) };
                var save = new Button { Content = "Save and verify", Padding = new Thickness(0, 10), Background = Brush.Parse("#111827"), Foreground = Brushes.White };
                // Closes without a result.
                cancel.Click += (_, _) => dialog.Close();
                // Writes both trimmed fields to the view model (null becomes an empty string)
                // before the save call, which works from those properties.
                save.Click += async (_, _) =>
                {
                    viewModel.NotificationSendingUser = sendingUser.Text?.Trim() ?? "";
                    viewModel.NotificationSendAsAddress = sendAs.Text?.Trim() ?? "";
                    await viewModel.SaveNotificationSendAsFromEditorAsync();
                    // Closes with true only when the view model reports PendingVerification,
                    // compared without regard to case; any other outcome keeps the dialog open
                    // with the management status shown, so the user can correct the values.
                    if (string.Equals(viewModel.NotificationSendAsStatus, "PendingVerification", StringComparison.OrdinalIgnoreCase))
                    {
                        dialog.Close(true);
                        return;
                    }
                    status.Text = viewModel.NotificationManagementStatus;
                };

                var footer = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
                footer.Children.Add(cancel);
                footer.Children.Add(save);
                root.Children.Add(header);
                // The form goes in the expanding middle row and the footer in the bottom row; the
                // header stays in the default row 0.
                Grid.SetRow(grid, 1);
                root.Children.Add(grid);
                Grid.SetRow(footer, 2);
                root.Children.Add(footer);
                dialog.Content = root;
                return dialog;
            });
    }

    /// <summary>
    /// Shared launcher: it returns silently unless the view model, a selected organization and that
    /// organization's top-level organizational unit are all present. It then builds the dialog
    /// through the factory, overrides its title, and shows it modally.
    /// </summary>
    private async Task ConfigureSelectedOrganizationalUnitNotificationAsync(string title, Func<OrganizationProfile, Window> createDialog)
    {
        if (DataContext is not OrganizationsViewModel viewModel ||
            viewModel.SelectedOrganization is not { } organization ||
            organization.TopLevelOrganizationalUnit is not { } group)
        {
            return;
        }

        var dialog = createDialog(organization);
        dialog.Title = title;
        // The dialog is shown only when this control's top level is a Window.
        if (Window.GetTopLevel(this) is Window owner)
        {
            await dialog.ShowDialog(owner);
        }
    }

    private async void OnChangeNotificationAddressForSelection(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel viewModel ||
            viewModel.SelectedOrganization is not { } organization)
        {
            return;
        }

        var suggestedAddress = $"{viewModel.DefaultNotificationLocalPart}@{organization.Domain}";
        var dialog = new Window
        {
            Title = "Notification email address",
            Width = 760,
            Height = 540,
            MinWidth = 680,
            MinHeight = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var root = new Grid { RowDefinitions = new("Auto,*,Auto"), Margin = new Thickness(18) };
        var header = new StackPanel { Spacing = 14 };
        header.Children.Add(new TextBlock
        {
            Text = "Notification email address",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse("#111827")
        });

        // Prefers an address already stored on the view model; the suggestion is used only when
        // that value is empty.
        var addressBox = new TextBox
        {
            Text = viewModel.NotificationAddressToProvision.Length > 0
                ? viewModel.NotificationAddressToProvision
                : suggestedAddress
        };
        var backingGroup = new TextBox
        {
            Text = viewModel.SelectedNotificationBackingGroup,
            Watermark = "Optional: group on this department's Notification Alias"
        };
        // Rows 0, 2 and 4 hold content with 10-pixel spacers between them. The first column is 290
        // pixels wide to fit the longest label.
        var fields = new Grid { RowDefinitions = new("Auto,10,Auto,10,Auto"), ColumnDefinitions = new("290,*") };
        fields.Children.Add(new TextBlock { Text = "Custom notification email address", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        // These indexes follow the order of Add calls, with 0 as the label, 1 the address box, and
        // so on; adding a child earlier would shift every later index.
        Grid.SetColumn(fields.Children[0], 0);
        fields.Children.Add(addressBox);
        Grid.SetColumn(fields.Children[1], 1);

        // The toggle's checked state controls whether the backing-group box can be edited.
        var useAlias = new ToggleButton
        {
            Content = "The email group already exists — register it as an alias",
            IsChecked = viewModel.NotificationUseExistingGroup,
            Padding = new Thickness(10)
        };
        // The handlers are attached after IsChecked is set in the initializer, so they do not run
        // for the starting value; the check below applies that starting state.
        useAlias.Unchecked += (_, _) => backingGroup.IsEnabled = false;
        useAlias.Checked += (_, _) => backingGroup.IsEnabled = true;
        fields.Children.Add(useAlias);
        Grid.SetColumn(fields.Children[2], 0);
        Grid.SetRow(fields.Children[2], 2);

        fields.Children.Add(backingGroup);
        Grid.SetColumn(fields.Children[3], 1);
        Grid.SetRow(fields.Children[3], 2);

        var googleStatus = new TextBlock { Text = "", Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        fields.Children.Add(googleStatus);
        Grid.SetColumn(fields.Children[4], 0);
        Grid.SetColumnSpan(fields.Children[4], 2);
        Grid.SetRow(fields.Children[4], 4);

        // A null or false starting state disables the backing-group box.
        if (!useAlias.IsChecked.GetValueOrDefault())
        {
            backingGroup.IsEnabled = false;
        }

        // Runs once when the dialog opens and looks up the address then in the box, falling back
        // to the suggestion. Later edits are not looked up again.
        dialog.Opened += async (_, _) =>
        {
            try
            {
                var service = new GroupAdminService(null, null, null, null, null, null, null);
                // The result pairs a group (Item1) with an outcome (Item2); only a successful
                // lookup that returns a group counts as a match.
                var existing = await service.GetGroupAsync(organization, addressBox.Text?.Trim() ?? suggestedAddress);
                if (existing.Item2.Success && existing.Item1 is not null)
                {
                    // The same email, ignoring case, means the address is the group's primary
                    // address. A different email means the lookup resolved through an alias of
                    // that group.
                    if (string.Equals(existing.Item1.Email, addressBox.Text?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        googleStatus.Text = $"Google Workspace: this address exists as the primary address of the Group \"{existing.Item1.Name}\".";
                        return;
                    }

                    googleStatus.Text = $"Google Workspace: this address is already an alias of {existing.Item1.Email}.";
                    return;
                }

                googleStatus.Text = "Google Workspace: no Google Group or Group alias could be resolved for this exact address. If creation later returns \"already exists,\" another directory object may be using the address.";
            }
            catch (Exception ex)
            {
                // A lookup failure shows only a message; the dialog stays usable and saving is
                // unaffected.
                googleStatus.Text = "Unable to inspect the existing Google address: " + ex.Message;
            }
        };

        var footer = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(0, 10) };
        var save = new Button { Content = "Configure address", Padding = new Thickness(0, 10), Background = Brush.Parse("#111827"), Foreground = Brushes.White };
        // Closing with false marks the dialog as cancelled.
        cancel.Click += (_, _) => dialog.Close(false);
        save.Click += async (_, _) =>
        {
            var addressText = addressBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(addressText))
            {
                googleStatus.Text = "Enter a notification address.";
                return;
            }

            // All three editor values go to the view model first, because
            // ConfigureNotificationAddressFromEditorAsync reads them from there.
            viewModel.NotificationAddressToProvision = addressText;
            // A null toggle state counts as not using an existing group.
            viewModel.NotificationUseExistingGroup = useAlias.IsChecked == true;
            viewModel.SelectedNotificationBackingGroup = backingGroup.Text?.Trim() ?? "";
            googleStatus.Text = "Provisioning and verifying...";
            await viewModel.ConfigureNotificationAddressFromEditorAsync();
            googleStatus.Text = viewModel.NotificationProvisioningStatus;
            // The dialog closes only after the view model reports the address configured;
            // otherwise the provisioning status stays visible for another try.
            if (viewModel.IsNotificationAddressConfigured)
            {
                dialog.Close(true);
            }
        };

        footer.Children.Add(cancel);
        footer.Children.Add(save);
        root.Children.Add(header);
        Grid.SetRow(fields, 1);
        root.Children.Add(fields);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        dialog.Content = root;
        // Unlike the other dialogs, this one throws InvalidOperationException from FindWindow when
        // no owner Window exists.
        await dialog.ShowDialog(FindWindow());
    }

    /// <summary>
    /// Picks between two dialogs. With no notification summary selected, it opens the template
    /// editor through the shared launcher. With a summary, it opens the recipient-list editor.
    /// </summary>
    private async void OnChangeNotificationRecipientsForSelection(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationsViewModel viewModel)
        {
            return;
        }

        if (viewModel.SelectedNotificationSummary is not { } summary)
        {
            // This string replaces the window's "Customize email notification" title once the
            // factory returns.
            await ConfigureSelectedOrganizationalUnitNotificationAsync(
                  "Notification email address",
                  _ =>
                  {
                      var dialog = new Window
                      {
                          Title = "Customize email notification",
                          Width = 880,
                          Height = 650,
                          MinWidth = 780,
                          MinHeight = 560,
                          WindowStartupLocation = WindowStartupLocation.CenterOwner
                      };

                      // Loads the templates by waiting on the async call while the dialog is being
                      // built, then copies them into an observable collection. The first template
                      // is selected when any exist, and none when the list is empty.
                      var templates = new ObservableCollection<CloudNotificationTemplate>(viewModel.GetNotificationTemplatesForEditorAsync().GetAwaiter().GetResult());
                      var selector = new ComboBox
                      {
                          ItemsSource = templates,
                          SelectedIndex = templates.Count == 0 ? -1 : 0,
                          ItemTemplate = new FuncDataTemplate<CloudNotificationTemplate>((item, _) =>
                          {
                              var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
                              panel.Children.Add(new TextBlock { Text = item.DisplayName });
                              panel.Children.Add(new TextBlock { Text = $"({item.Status})", Foreground = Brush.Parse("#667085") });
                              return panel;
                          })
                      };
                      var subject = new TextBox();
                      var body = new TextBox { AcceptsReturn = true, AcceptsTab = false, TextWrapping = Avalonia.Media.TextWrapping.NoWrap, FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace"), Height = 320 };
                      var placeholderKey = new TextBlock { Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace"), MaxHeight = 90 };
                      var templateStatus = new TextBlock();
                      var resultStatus = new TextBlock { Foreground = Brush.Parse("#667085") };

                      // Copies the selected template into the editors. When nothing is selected it
                      // clears every field, so stale text from an earlier template is never shown.
                      void Load()
                      {
                          if (selector.SelectedItem is not CloudNotificationTemplate template)
                          {
                              subject.Text = "";
                              body.Text = "";
                              templateStatus.Text = "";
                              placeholderKey.Text = "";
                              return;
                          }

                          subject.Text = template.Subject;
                          body.Text = template.Body;
                          templateStatus.Text = template.IsCustomized ? "Customized for this organization" : "Using WAT default";
                          // Lists one placeholder per line as key, dash, description. An empty
                          // placeholder list leaves the area blank instead of showing just the
                          // heading.
                          placeholderKey.Text = template.Placeholders.Count == 0
                              ? ""
                              : "Available placeholders:\n" + string.Join("\n", template.Placeholders.Select(item => $"{item.Key}  —  {item.Value}"));
                      }

                      // Changing the selection reloads the editors and clears the previous
                      // action's result, so the result shown never belongs to another template.
                      selector.SelectionChanged += (_, _) =>
                      {
                          Load();
                          resultStatus.Text = "";
                      };
                      // The selection was set in the initializer before this handler was attached,
                      // so the first template is loaded by hand.
                      Load();

                      // Rows hold the title, a fixed 120-pixel form area, the expanding
                      // placeholder list, and the footer.
                      var root = new Grid { RowDefinitions = new("Auto,120,*,Auto"), Margin = new Thickness(20) };
                      var title = new TextBlock
                      {
                          Text = "Customize email notification",
                          FontSize = 22,
                          FontWeight = FontWeight.Bold,
                          Foreground = Brush.Parse("#111827")
                      };
                      var grid = new Grid { RowDefinitions = new("Auto,10,Auto,10,Auto,12,Auto"), ColumnDefinitions = new("150,*") };
                      grid.Children.Add(new TextBlock { Text = "Message", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
                      Grid.SetColumn(grid.Children[0], 0);
                      grid.Children.Add(selector);
                      Grid.SetColumn(grid.Children[1], 1);
                      grid.Children.Add(new TextBlock { Text = "Subject", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
                      Grid.SetColumn(grid.Children[2], 0);
                      Grid.SetRow(grid.Children[2], 2);
                      grid.Children.Add(subject);
                      Grid.SetColumn(grid.Children[3], 1);
                      Grid.SetRow(grid.Children[3], 2);
                      grid.Children.Add(new TextBlock { Text = "Body (HTML)", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top });
                      Grid.SetColumn(grid.Children[4], 0);
                      Grid.SetRow(grid.Children[4], 4);
                      grid.Children.Add(body);
                      Grid.SetColumn(grid.Children[5], 1);
                      Grid.SetRow(grid.Children[5], 4);
                      grid.Children.Add(templateStatus);
                      Grid.SetColumn(grid.Children[6], 1);
                      Grid.SetRow(grid.Children[6], 6);

                      var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
                      var test = new Button { Content = "Test delivery", Padding = new Thickness(0, 9) };
                      var save = new Button { Content = "Save template", Padding = new Thickness(0, 9) };
                      var reset = new Button { Content = "Reset default", Padding = new Thickness(0, 9) };
                      var footerGrid = new Grid { ColumnDefinitions = new("*,Auto,Auto") };
                      var cancel = new Button { Content = "Close", Padding = new Thickness(0, 10) };
                      // Sends the subject and body as they stand in the editors, so unsaved edits
                      // can be tried before they are saved.
                      test.Click += async (_, _) =>
                      {
                          if (selector.SelectedItem is not CloudNotificationTemplate template)
                          {
                              return;
                          }

                          // All three action buttons are disabled while a request runs, so only
                          // one test, save or reset is in flight at a time; the finally block
                          // re-enables them even after an error.
                          test.IsEnabled = save.IsEnabled = reset.IsEnabled = false;
                          try
                          {
                              var delivery = await viewModel.TestNotificationTemplateFromEditorAsync(template.Key, subject.Text ?? "", body.Text ?? "");
                              resultStatus.Text = delivery.Message;
                          }
                          catch (Exception exception)
                          {
                              resultStatus.Text = "Unable to send test template: " + exception.Message;
                          }
                          finally
                          {
                              test.IsEnabled = save.IsEnabled = reset.IsEnabled = true;
                          }
                      };

                      // Saves the editor text for the selected template's key.
                      save.Click += async (_, _) =>
                      {
                          if (selector.SelectedItem is not CloudNotificationTemplate template)
                          {
                              return;
                          }

                          test.IsEnabled = save.IsEnabled = reset.IsEnabled = false;
                          try
                          {
                              var saved = await viewModel.SaveNotificationTemplateFromEditorAsync(template.Key, subject.Text ?? "", body.Text ?? "");
                              // Copies the saved fields into the same template object the ComboBox
                              // holds, so the selection and the Load call below show the stored
                              // version without rebuilding the list.
                              template.Key = saved.Key;
                              template.DisplayName = saved.DisplayName;
                              template.Subject = saved.Subject;
                              template.Body = saved.Body;
                              template.IsCustomized = saved.IsCustomized;
                              template.Placeholders = saved.Placeholders;
                              Load();
                              resultStatus.Text = "Email template saved.";
                          }
                          catch (Exception exception)
                          {
                              resultStatus.Text = "Unable to save template: " + exception.Message;
                          }
                          finally
                          {
                              test.IsEnabled = save.IsEnabled = reset.IsEnabled = true;
                          }
                      };

                      // Resets the selected template to the default and then reloads the list.
                      reset.Click += async (_, _) =>
                      {
                          if (selector.SelectedItem is not CloudNotificationTemplate selected)
                          {
                              return;
                          }

                          test.IsEnabled = save.IsEnabled = reset.IsEnabled = false;
                          try
                          {
                              await viewModel.ResetNotificationTemplateFromEditorAsync(selected.Key);
                              // After the reset, fetches the whole list again and picks the
                              // template with the same key, ignoring case. If none matches, it
                              // throws, and the catch below reports the error.
                              var refreshed = (await viewModel.GetNotificationTemplatesForEditorAsync()).FirstOrDefault(item => string.Equals(item.Key, selected.Key, StringComparison.OrdinalIgnoreCase))
                                  ?? throw new InvalidOperationException("The reset template could not be reloaded.");
                              // Updates the existing object in place, as Save does, so the
                              // ComboBox keeps the same selected item.
                              selected.Key = refreshed.Key;
                              selected.DisplayName = refreshed.DisplayName;
                              selected.Subject = refreshed.Subject;
                              selected.Body = refreshed.Body;
                              selected.IsCustomized = refreshed.IsCustomized;
                              selected.Placeholders = refreshed.Placeholders;
                              Load();
                              resultStatus.Text = "Template reset to WAT default.";
                          }
                          catch (Exception exception)
                          {
                              resultStatus.Text = "Unable to reset template: " + exception.Message;
                          }
                          finally
                          {
                              test.IsEnabled = save.IsEnabled = reset.IsEnabled = true;
                          }
                      };

                      // Close returns no result; saves and resets already made stay in effect.
                      cancel.Click += (_, _) => dialog.Close();

                      actions.Children.Add(test);
                      actions.Children.Add(save);
                      actions.Children.Add(reset);
                      footerGrid.Children.Add(resultStatus);
                      Grid.SetColumn(actions, 1);
                      footerGrid.Children.Add(actions);
                      Grid.SetColumn(cancel, 1);
                      // The footer's final layout is set from here down: result text in column 0
                      // filling the space, Close in column 1, and the action buttons in column 2.
                      footerGrid.Children.Clear();
                      footerGrid.Margin = new Thickness(0, 10, 0, 0);
                      footerGrid.Children.Add(resultStatus);
                      Grid.SetColumn(resultStatus, 0);
                      actions.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                      Grid.SetColumn(actions, 2);
                      cancel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                      footerGrid.Children.Add(actions);
                      footerGrid.Children.Add(cancel);

                      Grid.SetRow(title, 0);
                      root.Children.Add(title);
                      // The form occupies the fixed 120-pixel row and the placeholder list the
                      // expanding row below it.
                      Grid.SetRow(grid, 1);
                      root.Children.Add(grid);
                      Grid.SetRow(placeholderKey, 2);
                      root.Children.Add(placeholderKey);
                      Grid.SetRow(footerGrid, 3);
                      root.Children.Add(footerGrid);
                      dialog.Content = root;
                      return dialog;
                  });
            return;
        }

        // Works on a copy of the summary's addresses, so adding or removing entries changes
        // nothing until Save passes the list to the view model.
        var recipients = new ObservableCollection<string>(summary.RecipientAddresses);
        var dialog = new Window
        {
            Title = "Manage email notifications",
            Width = 620,
            Height = 520,
            MinWidth = 560,
            MinHeight = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var root = new Grid { RowDefinitions = new("Auto,*,Auto"), Margin = new Thickness(18) };
        root.Children.Add(new TextBlock
        {
            Text = "Manage email notifications",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse("#111827")
        });

        // The address box fills the row and the Add button takes only its own width.
        var entryRow = new Grid { ColumnDefinitions = new("*,Auto") };
        var address = new TextBox { Watermark = "employees@example.net" };
        var add = new Button { Content = "Add", Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(14, 10) };
        entryRow.Children.Add(address);
        Grid.SetColumn(address, 0);
        entryRow.Children.Add(add);
        Grid.SetColumn(add, 1);

        var list = new ListBox { ItemsSource = recipients, Margin = new Thickness(0, 14, 0, 14) };
        var status = new TextBlock { Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var remove = new Button { Content = "Remove selected", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Padding = new Thickness(12, 10) };

        add.Click += (_, _) =>
        {
            var text = address.Text?.Trim().ToLowerInvariant() ?? "";
            if (string.IsNullOrWhiteSpace(text) || !text.Contains('@'))
            {
                status.Text = "Enter a valid email address.";
                return;
            }

            // Adding an address already in the list, in any case, is skipped; the box is still
            // cleared, so the attempt looks like it succeeded.
            if (!recipients.Contains(text, StringComparer.OrdinalIgnoreCase))
            {
                recipients.Add(text);
            }

            address.Text = "";
            status.Text = "";
        };

        remove.Click += (_, _) =>
        {
            // Removes the first matching string; the duplicate check on Add keeps entries unique
            // unless the summary already held duplicates.
            if (list.SelectedItem is string selected)
            {
                recipients.Remove(selected);
            }
        };

        // Rows hold the entry row, the list, the remove button, the status line, and trailing
        // space.
        var body = new Grid { RowDefinitions = new("Auto,*,Auto,Auto,*") };
        body.Children.Add(entryRow);
        Grid.SetRow(list, 1);
        body.Children.Add(list);
        Grid.SetRow(remove, 2);
        body.Children.Add(remove);
        Grid.SetRow(status, 3);
        body.Children.Add(status);

        var footer = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 10) };
        var save = new Button { Content = "Save", Padding = new Thickness(18, 10), Background = Brush.Parse("#111827"), Foreground = Brushes.White };
        cancel.Click += (_, _) => dialog.Close(false);
        // The dialog closes with true only when the save succeeds; an exception's message is shown
        // in the status line and the edited list is kept for another try.
        save.Click += async (_, _) =>
        {
            try
            {
                await viewModel.SaveNotificationRecipientsAsync(recipients);
                dialog.Close(true);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        };

        footer.Children.Add(cancel);
        footer.Children.Add(save);
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        dialog.Content = root;

        // Shown only when this control's top level is a Window.
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            await dialog.ShowDialog(owner);
        }
    }
    /// <summary>
    /// Both handlers share one dialog; the flag chooses the wording and the send button's label.
    /// </summary>
    private async void OnTestNotificationForSelection(object? sender, RoutedEventArgs e) => await ShowNotificationDeliveryDialogAsync(false);
    private async void OnRepairNotificationForSelection(object? sender, RoutedEventArgs e) => await ShowNotificationDeliveryDialogAsync(true);
    private async Task ShowNotificationDeliveryDialogAsync(bool repair)
    {
        // Nothing opens unless the DataContext is the organizations view model.
        if (DataContext is not OrganizationsViewModel viewModel) return;
        var dialog = new Window { Title = repair ? "Set up email notifications" : "Test email notification", Width = 560, Height = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new Grid { RowDefinitions = new("Auto,*,Auto"), Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { Text = repair ? "Set up email notifications" : "Test email notification", FontSize = 22, FontWeight = FontWeight.Bold });
        // Pre-filled with the last recipient used, which the send handler stores on the view
        // model.
        var recipient = new TextBox { Text = viewModel.NotificationTestRecipient, Watermark = "tech@example.net" };
        var status = new TextBlock { Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock { Text = repair ? "Choose a specific technician mailbox. WAT will add one lookup group to the existing delivery client, notify the configured Alert Recipients once, and require that same signed-in mailbox to click the delivery link." : "WAT will email the specific signed-in mailbox once using this computer's authorized WAT application. The message provides a link that mailbox must open to complete automatic delivery setup; nothing is sent automatically until that is completed.", Foreground = Brush.Parse("#667085"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        body.Children.Add(recipient);
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14,10), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var send = new Button { Content = repair ? "Send setup request" : "Send test", Padding = new Thickness(18,10), Background = Brushes.Black, Foreground = Brushes.White, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        cancel.Click += (_,_)=>dialog.Close(false);
        // Stores the trimmed recipient before calling the delivery method, which reads it from the
        // view model. It shows the management status afterwards and closes with true only when the
        // delivery status is "Configured", ignoring case.
        send.Click += async (_,_)=>{ viewModel.NotificationTestRecipient = recipient.Text?.Trim() ?? ""; await viewModel.TestNotificationDeliveryFromEditorAsync(); status.Text = viewModel.NotificationManagementStatus; if (string.Equals(viewModel.NotificationDeliveryStatus, "Configured", StringComparison.OrdinalIgnoreCase)) dialog.Close(true); };
        // When the top level is not a Window, the else branch calls FindWindow, which repeats the
        // same lookup and throws InvalidOperationException.
        root.Children.Add(body); Grid.SetRow(body,1); root.Children.Add(new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=10,Children={cancel,send}}); Grid.SetRow(root.Children[^1],2); dialog.Content = root; if (TopLevel.GetTopLevel(this) is Window owner) await dialog.ShowDialog(owner); else await dialog.ShowDialog(FindWindow());
    }
    /// <summary>
    /// Returns the Window that hosts this control, or throws InvalidOperationException when the top
    /// level is missing or not a Window.
    /// </summary>
    private Window FindWindow() => (TopLevel.GetTopLevel(this) as Window) ?? throw new InvalidOperationException("No Avalonia window is available.");
}
