/*
 * Turns a ComboBox into a type-ahead picker: Configure marks it with a "typeahead" class, caps the
 * drop-down height, supplies a text item template if none is set, and attaches three handlers.
 * Typing text opens the drop-down. Opening the drop-down, or replacing its items while it is open,
 * passes the box to ComboBoxPopupStabilizer. Choosing a non-blank string writes it to a view model
 * property picked by the DataContext type and the box's Name, copies it into the box text and
 * closes the drop-down. The handlers are static and shared, so the only state involved is on each
 * box.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace WorkspaceAdminTools.Views.Controls;

public static class TypeAheadComboBoxBehavior
{
    public static void Configure(ComboBox box)
    {
        // The class acts as an "already configured" marker, so repeat calls return here instead of
        // attaching every handler a second time.
        if (box.Classes.Contains("typeahead"))
        {
            return;
        }

        box.Classes.Add("typeahead");
        box.MaxDropDownHeight = 320;
        // A template the box already has is kept, so only boxes with no template get the
        // single-line, ellipsis-trimmed text.
        if (box.ItemTemplate is null)
        {
            box.ItemTemplate = new FuncDataTemplate<string>((value, _) =>
            {
                var text = new TextBlock
                {
                    Text = value ?? string.Empty,
                    FontSize = 14,
                    LineHeight = 20,
                    MinHeight = 20,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
                };
                return text;
            });
        }

        // The final true makes the handler run even after an inner control has marked the text
        // input handled, so typing into the editable text still reaches it.
        box.AddHandler(InputElement.TextInputEvent, OnTextInput, Avalonia.Interactivity.RoutingStrategies.Bubble | Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        box.SelectionChanged += OnSelectionChanged;
        box.PropertyChanged += OnComboBoxPropertyChanged;
    }

    private static void OnComboBoxPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (sender is not ComboBox box)
        {
            return;
        }

        // A fit is requested only while the list is open: when it opens, or when ItemsSource is
        // replaced during that time.
        if (e.Property == ComboBox.IsDropDownOpenProperty && box.IsDropDownOpen)
        {
            ScheduleDropDownFit(box);
            return;
        }

        if (e.Property == ItemsControl.ItemsSourceProperty && box.IsDropDownOpen)
        {
            ScheduleDropDownFit(box);
        }
    }

    private static void ScheduleDropDownFit(ComboBox box)
    {
        WorkspaceAdminTools.Controls.ComboBoxPopupStabilizer.Stabilize(box);
    }

    private static void MatchDropDownToField(ComboBox box)
    {
        var popup = box.GetVisualDescendants().OfType<Popup>().FirstOrDefault()
                    ?? box.GetLogicalDescendants().OfType<Popup>().FirstOrDefault();
        if (popup?.Child is not { } popupChild || box.Bounds.Width <= 0)
        {
            return;
        }

        var width = box.Bounds.Width;
        popupChild.MinWidth = width;
        popupChild.MaxWidth = width;
        popupChild.Width = width;
        popupChild.MaxHeight = box.MaxDropDownHeight;
        popupChild.InvalidateMeasure();
        popupChild.InvalidateArrange();
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (sender is ComboBox box && !string.IsNullOrEmpty(e.Text))
        {
            // Opening is posted to the UI thread so it happens after the current input event has
            // finished being processed.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                box.IsDropDownOpen = true;
                ScheduleDropDownFit(box);
            });
        }
    }

    private static void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Null, non-string and whitespace-only selections are ignored, leaving the view model and
        // the text unchanged.
        if (sender is not ComboBox box || box.SelectedItem is not string selected || string.IsNullOrWhiteSpace(selected))
        {
            return;
        }

        // For a Gmail page, any box that is not DelegateComboBox, including ArchiveMailboxComboBox
        // when the view model is not the archive type, writes to UserEmail.
        if (box.DataContext is ViewModels.Pages.GmailViewModel gmail)
        {
            if (box.Name == "DelegateComboBox")
            {
                gmail.DelegateEmail = selected;
            }
            else if (box.Name == "ArchiveMailboxComboBox" && gmail is ViewModels.Pages.GmailArchiveViewModel archive)
            {
                archive.TargetMailbox = selected;
            }
            else
            {
                gmail.UserEmail = selected;
            }
        }
        else if (box.DataContext is ViewModels.Pages.CalendarAdminViewModel calendar)
        {
            calendar.UserEmail = selected;
        }
        else if (box.DataContext is ViewModels.Pages.DriveExplorerViewModel drive)
        {
            drive.UserEmail = selected;
        }
        else if (box.DataContext is ViewModels.Pages.OrganizationsViewModel org)
        {
            // An unlisted box name on the organizations page updates no property, but the text is
            // still set below.
            switch (box.Name)
            {
                case "GenericIdEmailComboBox":
                    org.GenericIdEmail = selected;
                    break;
                case "GenericIdDisplayNameComboBox":
                    org.GenericIdDisplayName = selected;
                    break;
                case "GenericIdOwnerComboBox":
                    org.GenericIdOwnerEmail = selected;
                    break;
                case "GenericIdManagementGroupComboBox":
                    org.GenericIdManagementGroup = selected;
                    break;
                case "FreelancerEmailComboBox":
                    org.FreelancerEmail = selected;
                    break;
                case "FreelancerDisplayNameComboBox":
                    org.FreelancerDisplayName = selected;
                    break;
                case "FreelancerPmComboBox":
                    org.FreelancerPmEmail = selected;
                    break;
                case "FreelancerManagementGroupComboBox":
                    org.FreelancerManagementGroup = selected;
                    break;
            }
        }
        else if (box.DataContext is ViewModels.Pages.IxmelixViewModel ixmelix)
        {
            if (box.Name == "ManualDelegateComboBox")
            {
                ixmelix.ManualDelegateEmail = selected;
            }
            else
            {
                ixmelix.ManualUserEmail = selected;
            }
        }

        // This runs for every accepted selection, even when no DataContext type matched, so the
        // box always shows the chosen string.
        box.Text = selected;
        // Closing is posted so that it runs after the selection change has been fully processed.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => box.IsDropDownOpen = false);
    }
}
