using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WorkspaceAdminTools.Views.Pages;

public partial class GmailArchiveView : UserControl
{
    /// <summary>
    /// One current archive (an ArchiveGroupRunRow): source and destination, then the mailbox and
    /// group parts with their progress and Pause / Resume / Stop actions.
    /// </summary>
    private static Control BuildActiveRunItem()
    {
        var card = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFE4E7EC),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 6),
            Background = new ImmutableSolidColorBrush(0xFFF8FAFC)
        };
        var panel = new StackPanel { Spacing = 8 };
        card.Child = panel;

        var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        name.Bind(TextBlock.TextProperty, new Binding("SourceName"));
        panel.Children.Add(name);
        var destination = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        destination.Bind(TextBlock.TextProperty, new Binding("Destination"));
        panel.Children.Add(destination);

        var actions = new WrapPanel();
        actions.Children.Add(CommandButton("Details", "DetailsCommand", null, null));
        // The parameter is "<part>:<action>", the same form DestinationPart builds, so "Both"
        // shares ControlDestinationCommand with the Mailbox and Group buttons.
        actions.Children.Add(CommandButton("Pause both", "ControlDestinationCommand", "Both:Pause", "CanPauseAny"));
        actions.Children.Add(CommandButton("Resume both", "ControlDestinationCommand", "Both:Resume", "CanResumeAny"));
        actions.Children.Add(CommandButton("Stop both", "ControlDestinationCommand", "Both:Cancel", "CanCancel"));
        // Archive access appears only while the group part is shown, tied to the same ShowGroup
        // flag.
        actions.Children.Add(CommandButton("Archive access", "ArchiveAccessCommand", null, "ShowGroup"));
        panel.Children.Add(actions);

        // Mailbox passes no resume label, so its Resume button keeps the fixed text.
        panel.Children.Add(DestinationPart("Mailbox", "ShowMailbox", "MailboxText", "MailboxPercent", "CanPauseMailbox", "CanResumeMailbox", "CanCancelMailbox", null));
        panel.Children.Add(DestinationPart("Group", "ShowGroup", "GroupText", "GroupPercent", "CanPauseGroup", "CanResumeGroup", "CanCancelGroup", "GroupResumeLabel"));

        var progress = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        progress.Bind(TextBlock.TextProperty, new Binding("Progress"));
        panel.Children.Add(progress);
        return card;
    }

    /// <summary>
    /// The destination name is both the heading and the parameter prefix, so "Group" sends
    /// "Group:Pause", "Group:Resume" and "Group:Cancel". The other strings are binding paths on the
    /// row.
    /// </summary>
    private static Control DestinationPart(string destination, string visible, string text, string percent, string canPause, string canResume, string canStop, string? resumeLabel)
    {
        var part = new StackPanel { Spacing = 5 };
        // The whole part, with heading, status, bar and buttons, hides when the visible path is
        // false.
        part.Bind(Visual.IsVisibleProperty, new Binding(visible));
        part.Children.Add(new TextBlock { Text = destination, FontWeight = FontWeight.SemiBold });
        var status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new Binding(text));
        part.Children.Add(status);
        // With Maximum 100 the percent path is read on a 0 to 100 scale, so 50 fills half the bar.
        // Values outside the range are clamped to it.
        var bar = new ProgressBar { Maximum = 100, Height = 5, MaxWidth = 340, HorizontalAlignment = HorizontalAlignment.Left };
        bar.Bind(RangeBase.ValueProperty, new Binding(percent));
        part.Children.Add(bar);
        var actions = new WrapPanel();
        actions.Children.Add(CommandButton("Pause", "ControlDestinationCommand", destination + ":Pause", canPause));
        var resume = CommandButton("Resume", "ControlDestinationCommand", destination + ":Resume", canResume);
        // This binding overrides the "Resume" text set by CommandButton.
        if (resumeLabel is not null) resume.Bind(ContentControl.ContentProperty, new Binding(resumeLabel));
        actions.Children.Add(resume);
        var stop = CommandButton("Stop", "ControlDestinationCommand", destination + ":Cancel", canStop);
        // The comparison is exact and case-sensitive, so only a part named "Mailbox" gets the
        // bound stop label.
        if (destination == "Mailbox") stop.Bind(ContentControl.ContentProperty, new Binding("MailboxStopLabel"));
        actions.Children.Add(stop);
        part.Children.Add(actions);
        return part;
    }

    /// <summary>
    /// One finished archive (an ArchiveCompletedJobRow): result, conversion state and its actions.
    /// </summary>
    private static Control BuildCompletedJobItem()
    {
        var card = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFDDE2E8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var panel = new StackPanel { Spacing = 6 };
        card.Child = panel;
        // Each pair is a text path and an optional visibility path; only ConversionStatus can be
        // hidden.
        foreach (var (path, visible) in new[] { ("Title", (string?)null), ("Destination", null), ("Result", null), ("ConversionStatus", "HasConversionStatus") })
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            if (path == "Title") text.FontWeight = FontWeight.SemiBold;
            text.Bind(TextBlock.TextProperty, new Binding(path));
            if (visible is not null) text.Bind(Visual.IsVisibleProperty, new Binding(visible));
            panel.Children.Add(text);
        }
        var actions = new WrapPanel();
        actions.Children.Add(CommandButton("Details", "DetailsCommand", null, null));
        actions.Children.Add(CommandButton("Archive access", "ArchiveAccessCommand", null, "HasGroupAccess"));
        actions.Children.Add(CommandButton("Test access", "TestAccessCommand", null, "CanTestGroupHistory"));
        actions.Children.Add(CommandButton("User instructions", "UserInstructionsCommand", null, "HasGroupAccess"));
        actions.Children.Add(CommandButton("Export failed emails (.zip)", "ExportFailuresCommand", null, "CanExportFailures"));
        actions.Children.Add(CommandButton("Retry group failures", "RetryGroupCommand", null, "CanRetryGroup"));
        // The empty text is a placeholder, replaced at once by the ConversionActionLabel binding
        // below.
        var convert = CommandButton("", "ConvertUserCommand", null, "CanConvertUser");
        convert.Bind(ContentControl.ContentProperty, new Binding("ConversionActionLabel"));
        actions.Children.Add(convert);
        panel.Children.Add(actions);
        return card;
    }

    /// <summary>
    /// Shared factory for bound buttons. A null parameter leaves CommandParameter unset, and a null
    /// visibility path leaves the button always visible.
    /// </summary>
    private static Button CommandButton(string content, string command, string? parameter, string? visible)
    {
        // The right and bottom margins space the buttons apart when a WrapPanel wraps them onto
        // new lines.
        var button = new Button { Content = content, Margin = new Thickness(0, 0, 8, 4) };
        button.Bind(Button.CommandProperty, new Binding(command));
        // The parameter is a literal string, not a binding, so it is the same for every row.
        if (parameter is not null) button.CommandParameter = parameter;
        if (visible is not null) button.Bind(Visual.IsVisibleProperty, new Binding(visible));
        return button;
    }
}
