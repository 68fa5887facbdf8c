/*
 * Builds a two-column row showing a label's name and its total message count, each bound to the
 * row's data context through the "Name" and "MessagesTotal" property paths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages
{
    public partial class GmailArchiveView : UserControl
    {
        private partial class ArchiveLayoutBuilder
        {
            public static Control BuildLabelRow()
            {
                // The star column takes the leftover width, so the name stretches while the count
                // column sizes to its own text.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 4, 0, 4)
                };

                var nameText = new TextBlock();
                grid.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

                var countText = new TextBlock();
                grid.Children.Add(countText);
                Grid.SetColumn(countText, 1);
                // N0 adds group separators and drops decimals, so 12345 renders as "Messages:
                // 12,345" under an en-US culture.
                countText.Bind(TextBlock.TextProperty, new Binding("MessagesTotal") { StringFormat = "Messages: {0:N0}" });
                countText.Margin = new Thickness(16, 0, 0, 0);
                countText.Foreground = new SolidColorBrush(Color.FromUInt32(0xFF667085));

                return grid;
            }
        }
    }
}
