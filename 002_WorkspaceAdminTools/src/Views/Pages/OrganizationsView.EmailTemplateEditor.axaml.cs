/*
 * Builds and shows a modal email-template editor, entirely in code, when the edit button is
 * clicked. It asks the view model for the templates and shows an error window instead if that
 * fails; otherwise it fills a combo box with them. Selecting a template copies its cloud, status,
 * subject, body and placeholder text into the form. The save, reset and test buttons send the
 * selected template's cloud and hazard key, plus the edited text where needed, back to the view
 * model. Each of these actions disables all three buttons while it runs and writes either a
 * success line or the exception message to the result status line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    private async void EditEmailTemplates_Click(object? sender, RoutedEventArgs e)
    {
        // The handler stops here unless the control is hosted in a Window, which becomes the
        // dialog owner, and the DataContext is an OrganizationsViewModel, which supplies the
        // template operations.
        if (TopLevel.GetTopLevel(this) is not Window owner || DataContext is not OrganizationsViewModel viewModel)
            return;

        IReadOnlyList<WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate> templates;
        try
        {
            // Any exception from loading is caught below, shown in a small window with its
            // message, and ends the handler before the editor is built.
            templates = await viewModel.GetNotificationTemplatesForEditorAsync();
        }
        catch (Exception error)
        {
            var unableWindow = new Window
            {
                Title = "Email templates",
                Width = 500,
                Height = 260,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(24),
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Text = "Unable to load email templates", FontSize = 20, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap }
                    }
                }
            };
            // Awaiting the modal error window keeps the handler running until the user dismisses
            // it.
            await unableWindow.ShowDialog(owner);
            return;
        }

        // The combo box binds to this collection, which is built from the loaded list.
        var items = new ObservableCollection<WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate>(templates);
        var selector = new ComboBox
        {
            ItemsSource = items,
            ItemTemplate = new FuncDataTemplate<WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate>((item, _) =>
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                panel.Children.Add(new TextBlock { Text = item.DisplayName });
                panel.Children.Add(new TextBlock { Text = $"({item.Status})", Foreground = Brush.Parse("#667085") });
                return panel;
            }),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var templateStatus = new TextBlock { Foreground = Brush.Parse("#667085") };
        var subject = new TextBox { MaxLength = 200 };
        var body = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 300, VerticalContentAlignment = VerticalAlignment.Top };
        var placeholderKey = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#667085"), FontSize = 12 };
        var resultStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#667085") };
        var test = new Button { Content = "Test Template", Padding = new Thickness(16, 9) };
        var reset = new Button { Content = "Reset to WAT Default", Padding = new Thickness(16, 9) };
        var close = new Button { Content = "Close", Padding = new Thickness(16, 9) };
        var save = new Button { Content = "Save Template", Padding = new Thickness(16, 9) };
        // Refreshes every form field from the selected template object. It does nothing when the
        // selection is null, which happens briefly during reset.
        void LoadSelectedTemplate()
        {
            if (selector.SelectedItem is not WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate template)
                return;

            templateStatus.Text = $"{template.Cloud} · {template.Status}";
            subject.Text = template.Subject;
            body.Text = template.Body;
            placeholderKey.Text = $"Placeholders: {template.PlaceholderKey}";
            resultStatus.Text = "";
        }
        selector.SelectionChanged += (_, _) => LoadSelectedTemplate();
        save.Click += async (_, _) =>
        {
            if (selector.SelectedItem is not WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate selected)
                return;

            save.IsEnabled = false;
            reset.IsEnabled = false;
            test.IsEnabled = false;
            try
            {
                // A null hazard key falls back to "orgFccWorkspace", and null text is sent as an
                // empty string. The text sent is whatever is currently in the boxes, not the
                // object's stored subject and body.
                await viewModel.SaveNotificationTemplateAsync(selected.Cloud, selected.HazardTypeKey ?? "orgFccWorkspace", subject.Text ?? "", body.Text ?? "");
                resultStatus.Text = "Template saved.";
                // Only the local status is changed, and only after the save succeeds. The object's
                // Subject and Body are not updated here.
                selected.Status = "Custom";
            }
            catch (Exception error)
            {
                resultStatus.Text = error.Message;
            }
            finally
            {
                save.IsEnabled = true;
                reset.IsEnabled = true;
                test.IsEnabled = true;
            }
        };
        // Reset uses the same selection guard and button locking as save, but sends no subject or
        // body.
        reset.Click += async (_, _) =>
        {
            if (selector.SelectedItem is not WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate selected)
                return;

            save.IsEnabled = false;
            reset.IsEnabled = false;
            test.IsEnabled = false;
            try
            {
                await viewModel.ResetNotificationTemplateAsync(selected.Cloud, selected.HazardTypeKey ?? "orgFccWorkspace");
                resultStatus.Text = "Template reset to the WAT default.";
                selected.Status = "Default";
                // Clearing and then restoring the selection raises SelectionChanged twice. The
                // second event reloads the form from the selected object's current properties and
                // status.
                selector.SelectedItem = null;
                selector.SelectedItem = selected;
            }
            catch (Exception error)
            {
                resultStatus.Text = error.Message;
            }
            finally
            {
                save.IsEnabled = true;
                reset.IsEnabled = true;
                test.IsEnabled = true;
            }
        };
        // A test sends the unsaved edits in the boxes. It leaves the template's status unchanged
        // and does not persist anything here.
        test.Click += async (_, _) =>
        {
            if (selector.SelectedItem is not WorkspaceAdminTools.Services.Cloud.CloudNotificationTemplate selected)
                return;

            save.IsEnabled = false;
            reset.IsEnabled = false;
            test.IsEnabled = false;
            try
            {
                await viewModel.SendNotificationTemplateTestAsync(selected.Cloud, selected.HazardTypeKey ?? "orgFccWorkspace", subject.Text ?? "", body.Text ?? "");
                resultStatus.Text = "Test email sent to your email.";
            }
            catch (Exception error)
            {
                resultStatus.Text = error.Message;
            }
            finally
            {
                save.IsEnabled = true;
                reset.IsEnabled = true;
                test.IsEnabled = true;
            }
        };

        // The test button sits in the left Auto column, and the other three buttons go in column
        // 2. The star column between them pushes the two groups to opposite edges.
        var actionButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { reset, close, save } };
        Grid.SetColumn(actionButtons, 2);
        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
            Children =
            {
                test,
                actionButtons
            }
        };

        var scrollViewer = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Edit Email Templates", FontSize = 22, FontWeight = FontWeight.SemiBold },
                    selector,
                    templateStatus,
                    new StackPanel { Spacing = 6, Children = { new TextBlock { Text = "Subject", FontWeight = FontWeight.SemiBold }, subject } },
                    new StackPanel { Spacing = 6, Children = { new TextBlock { Text = "Body", FontWeight = FontWeight.SemiBold }, body, placeholderKey } },
                    resultStatus
                }
            },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        // The buttons sit in the Auto row below the star row holding the scroll viewer, so they
        // stay visible while the form scrolls.
        Grid.SetRow(buttons, 1);
        var content = new Grid
        {
            Margin = new Thickness(26),
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 14,
            Children =
            {
                scrollViewer,
                buttons
            }
        };

        var dialog = new Window
        {
            Title = "Edit Email Templates",
            Width = 900,
            Height = 760,
            MinWidth = 720,
            MinHeight = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
        // This handler is attached only here because it needs the dialog, which was just created.
        close.Click += (_, _) => dialog.Close();
        // With an empty list nothing is selected, so the form stays blank and every action handler
        // returns at its selection check.
        if (items.Count > 0)
        {
            selector.SelectedItem = items[0];
            LoadSelectedTemplate();
        }

        // Awaiting ShowDialog keeps the handler alive, together with the closures it created,
        // until the editor is closed.
        await dialog.ShowDialog(owner);
    }
}
