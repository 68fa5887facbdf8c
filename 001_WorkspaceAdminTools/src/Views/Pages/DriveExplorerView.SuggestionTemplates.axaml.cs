/*
 * Builds code-defined Avalonia data templates for the drive explorer's suggestion lists. One makes
 * a flat, left-aligned button per item that shows its Email. The other makes an ellipsis-trimmed
 * text block bound to Name. Each template creates new controls for every item it renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace WorkspaceAdminTools.Views.Pages;

public partial class DriveExplorerView : UserControl
{
    private IDataTemplate CreateDriveUserSuggestionTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => BuildDriveUserSuggestionButton());
    }

    private static IDataTemplate CreateTrimmedTextTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => BuildTrimmedTextBlock());
    }

    private Button BuildDriveUserSuggestionButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 7, 10, 7)
        };
        button.Bind(ContentControl.ContentProperty, new Binding("Email"));
        // The empty-path binding puts the whole data item in Tag, so DriveUserSuggestion_Click can
        // tell which suggestion was picked.
        button.Bind(Control.TagProperty, new Binding());
        button.Click += DriveUserSuggestion_Click;
        return button;
    }

    private static TextBlock BuildTrimmedTextBlock()
    {
        // Long names are cut to the available width and end with an ellipsis instead of wrapping.
        var textBlock = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }
}
