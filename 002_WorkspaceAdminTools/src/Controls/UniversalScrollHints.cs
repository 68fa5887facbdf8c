/*
 * Adds faint up and down arrows over vertically scrollable areas of a window and hides the native
 * vertical scrollbar in their place. AttachTo registers a window once, then scans its visual tree
 * after load and again on layout updates at most every five seconds. Each scan puts an adorner
 * overlay on the most overflowing ScrollViewer inside each DataGrid and on other eligible
 * ScrollViewers, and drops entries whose viewer has left the tree. Static collections shared
 * across windows hold the per-viewer overlay state and the scan times. Update shows each arrow
 * only while content lies beyond that edge, and closing a window removes its overlays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace WorkspaceAdminTools.Controls;

public sealed class UniversalScrollHints
{
    /// <summary>
    /// Ties a viewer to the adorner layer and overlay grid holding its two arrows, so Update can
    /// toggle them and Remove can detach them.
    /// </summary>
    private sealed class HintState
    {
        public required ScrollViewer Scroll { get; init; }
        public required AdornerLayer Layer { get; init; }
        public required Grid Overlay { get; init; }
        public required TextBlock Up { get; init; }
        public required TextBlock Down { get; init; }
    }

    /// <summary>
    /// Defaults to true, so every control is opted in unless set false. Only non-DataGrid viewers
    /// are checked against it, in ShouldAttach.
    /// </summary>
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<UniversalScrollHints, Control, bool>(
            "Enabled",
            true);

    /// <summary>
    /// A key's presence means the viewer already has an overlay, which Scan uses to avoid attaching
    /// twice.
    /// </summary>
    private static readonly Dictionary<ScrollViewer, HintState> States = [];
    private static readonly HashSet<Window> AttachedWindows = [];
    private static readonly Dictionary<Window, DateTime> LastWindowScanUtc = [];
    private static readonly TimeSpan WindowScanInterval = TimeSpan.FromSeconds(5);

    private UniversalScrollHints()
    {
    }

    public static void SetEnabled(AvaloniaObject element, bool value)
    {
        element.SetValue(EnabledProperty, value);
    }

    public static bool GetEnabled(AvaloniaObject element)
    {
        return element.GetValue(EnabledProperty);
    }

    public static void AttachTo(Window window)
    {
        // Add returns false for a window already registered, so its handlers are subscribed only
        // once.
        if (!AttachedWindows.Add(window))
        {
            return;
        }

        // Loaded priority runs the first scan after layout, when Viewport and Extent have real
        // sizes.
        Dispatcher.UIThread.Post(() =>
        {
            Scan(window);
            UpdateForWindow(window);
            LastWindowScanUtc[window] = DateTime.UtcNow;
        }, DispatcherPriority.Loaded);

        // LayoutUpdated fires often. A scan at time t makes every layout pass before t plus five
        // seconds return early.
        window.LayoutUpdated += (_, _) =>
        {
            var now = DateTime.UtcNow;
            if (LastWindowScanUtc.TryGetValue(window, out var lastScan)
                && now - lastScan < WindowScanInterval)
            {
                return;
            }

            LastWindowScanUtc[window] = now;
            Scan(window);
            UpdateForWindow(window);
        };

        window.Closed += (_, _) =>
        {
            LastWindowScanUtc.Remove(window);
            RemoveForWindow(window);
        };
    }

    private static void Scan(Window window)
    {
        // For each grid, takes the inner viewer whose extent exceeds its viewport by the most,
        // with more than one pixel needed. With 500 over 300 and 320 over 300, the first wins. A
        // grid that does not overflow yet gets nothing until a later scan.
        foreach (var grid in window.GetVisualDescendants().OfType<DataGrid>().ToArray())
        {
            var gridScroll = grid.GetVisualDescendants()
                .OfType<ScrollViewer>()
                .ToArray()
                .Where(candidate => candidate.Viewport.Height > 0
                                    && candidate.Extent.Height > candidate.Viewport.Height + 1)
                .OrderByDescending(candidate => candidate.Extent.Height - candidate.Viewport.Height)
                .FirstOrDefault();

            if (gridScroll is not null && !States.ContainsKey(gridScroll))
            {
                TryAttach(gridScroll, grid);
            }
        }

        foreach (var scroll in window.GetVisualDescendants()
                     .OfType<ScrollViewer>()
                     .ToArray())
        {
            if (States.ContainsKey(scroll))
            {
                continue;
            }

            // Viewers inside a DataGrid are left to the loop above, which also makes the grid the
            // adorner target.
            if (scroll.GetVisualAncestors().OfType<DataGrid>().Any())
            {
                continue;
            }

            if (ShouldAttach(scroll))
            {
                TryAttach(scroll);
            }
        }

        // The snapshot is needed because Remove changes States during the loop.
        foreach (var scroll in States.Keys
                     .Where(scroll => !scroll.IsAttachedToVisualTree())
                     .ToArray())
        {
            Remove(scroll);
        }
    }

    private static bool ShouldAttach(ScrollViewer scroll)
    {
        if (!GetEnabled(scroll))
        {
            return false;
        }

        if (!scroll.IsAttachedToVisualTree())
        {
            return false;
        }

        if (scroll.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
        {
            return false;
        }

        // These two named viewers keep their own scrollbar.
        if (string.Equals(scroll.Name, "OrganizationDetailsScroll", StringComparison.Ordinal)
            || string.Equals(scroll.Name, "DiagnosticsScroll", StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    private static void TryAttach(ScrollViewer scroll, Control? adornerTarget = null)
    {
        var target = adornerTarget ?? scroll;
        // Returning without recording state lets a later scan retry once the target is in a top
        // level with an adorner layer.
        var topLevel = TopLevel.GetTopLevel(target);
        if (topLevel is null)
        {
            return;
        }

        var layer = AdornerLayer.GetAdornerLayer(target);
        if (layer is null)
        {
            return;
        }

        var up = CreateIndicator("↑", VerticalAlignment.Top, new Thickness(0, 4, 6, 0));
        var down = CreateIndicator("↓", VerticalAlignment.Bottom, new Thickness(0, 0, 6, 4));
        // Hit testing is off so clicks and wheel input reach the content underneath.
        var overlay = new Grid
        {
            IsHitTestVisible = false,
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        overlay.Children.Add(up);
        overlay.Children.Add(down);
        layer.Children.Add(overlay);
        AdornerLayer.SetAdornedElement(overlay, target);
        AdornerLayer.SetIsClipEnabled(overlay, true);

        var state = new HintState { Scroll = scroll, Layer = layer, Overlay = overlay, Up = up, Down = down };
        States[scroll] = state;
        // The native bar is only hidden, so wheel and touch scrolling still work.
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;

        scroll.ScrollChanged += (_, _) => Update(state);
        scroll.SizeChanged += (_, _) => Update(state);
        scroll.DetachedFromVisualTree += (_, _) => Remove(scroll);
        Update(state);
    }

    private static TextBlock CreateIndicator(string text, VerticalAlignment verticalAlignment, Thickness margin)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#667085"),
            Opacity = 0.5,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = verticalAlignment,
            Margin = margin,
            IsHitTestVisible = false,
            IsVisible = false
        };
    }

    /// <summary>
    /// Refreshes only the states whose viewer currently belongs to this window.
    /// </summary>
    private static void UpdateForWindow(Window window)
    {
        foreach (var state in States.Values.ToArray())
        {
            if (state.Scroll.IsAttachedToVisualTree() && TopLevel.GetTopLevel(state.Scroll) == window)
            {
                Update(state);
            }
        }
    }

    private static void Update(HintState state)
    {
        var scroll = state.Scroll;
        var offset = scroll.Offset.Y;
        var viewport = scroll.Viewport.Height;
        var extent = scroll.Extent.Height;
        // Viewers smaller than 60 by 60 get no arrows, and neither does one with any hidden
        // ancestor.
        var isVisible = scroll.Bounds.Width >= 60
                        && scroll.Bounds.Height >= 60;
        var parentsVisible = scroll.IsVisible
                             && scroll.GetVisualAncestors()
                                 .OfType<Control>()
                                 .All(ancestor => ancestor.IsVisible);

        isVisible = parentsVisible && isVisible;
        // A one-pixel tolerance applies. With viewport 300 and extent 800, offset 0 shows only
        // down, since 300 < 799. Offset 500 shows only up, since 800 is not below 799.
        var hasContent = viewport > 0 && extent > viewport + 1;

        state.Up.IsVisible = isVisible && hasContent && offset > 1;
        state.Down.IsVisible = isVisible && hasContent && offset + viewport < extent - 1;
    }

    private static void Remove(ScrollViewer scroll)
    {
        // Both a detach event and a scan can call this for the same viewer. An untracked viewer
        // returns early.
        if (!States.Remove(scroll, out var state))
        {
            return;
        }

        AdornerLayer.SetAdornedElement(state.Overlay, null);
        state.Layer.Children.Remove(state.Overlay);
    }

    private static void RemoveForWindow(Window window)
    {
        // Matches viewers by their current top level and snapshots them before Remove changes the
        // dictionary.
        foreach (var scroll in States
                     .Where(pair => TopLevel.GetTopLevel(pair.Key) == window)
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            Remove(scroll);
        }

        // Unregistering lets a later AttachTo on the same window subscribe again.
        AttachedWindows.Remove(window);
    }
}
