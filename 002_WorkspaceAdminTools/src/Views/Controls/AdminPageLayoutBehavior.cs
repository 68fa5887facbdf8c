/*
 * When a page finishes loading, finds the first ScrollViewer in its visual tree and sets both
 * scroll bars to Auto; a page with no ScrollViewer is left unchanged.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;

namespace WorkspaceAdminTools.Views.Controls;

public static class AdminPageLayoutBehavior
{
    public static void Configure(UserControl page)
    {
        page.Loaded += (_, _) =>
        {
            // The search runs in Loaded because the visual tree is only built once the page is
            // attached, so a lookup any earlier could find nothing.
            var scrollViewer = page.GetVisualDescendants()
                .OfType<ScrollViewer>()
                .FirstOrDefault();
            if (scrollViewer is not null)
            {
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
        };
    }
}
