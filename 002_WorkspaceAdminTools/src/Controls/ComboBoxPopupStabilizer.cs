using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace WorkspaceAdminTools.Controls;

/// <summary>
/// Keeps a combo box's drop-down list as wide as the field and no taller than its
/// MaxDropDownHeight, so long items or a growing item list do not resize or move the open popup.
/// </summary>
public static class ComboBoxPopupStabilizer
{
    private static readonly HashSet<Window> AttachedWindows = [];
    private static bool _classHandlerRegistered;

    /// <summary>
    /// Safe to call again for the same window: it is attached once, and released when it closes.
    /// Every combo box in an attached window is stabilized whenever its drop-down opens.
    /// </summary>
    public static void AttachTo(Window window)
    {
        if (!_classHandlerRegistered)
        {
            _classHandlerRegistered = true;
            ComboBox.IsDropDownOpenProperty.Changed.AddClassHandler<ComboBox>((box, _) =>
            {
                if (box.IsDropDownOpen && TopLevel.GetTopLevel(box) is Window owner && AttachedWindows.Contains(owner))
                {
                    Stabilize(box);
                }
            });
        }

        if (AttachedWindows.Add(window))
        {
            window.Closed += (_, _) => AttachedWindows.Remove(window);
        }
    }

    /// <summary>
    /// The fit runs after the pending layout pass, once the popup has its content; a closed box or
    /// one not laid out yet is left alone.
    /// </summary>
    public static void Stabilize(ComboBox box)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var popup = box.GetVisualDescendants().OfType<Popup>().FirstOrDefault()
                        ?? box.GetLogicalDescendants().OfType<Popup>().FirstOrDefault();
            if (!box.IsDropDownOpen || popup?.Child is not { } content || box.Bounds.Width <= 0)
            {
                return;
            }

            content.MinWidth = box.Bounds.Width;
            content.MaxWidth = box.Bounds.Width;
            content.Width = box.Bounds.Width;
            content.MaxHeight = box.MaxDropDownHeight;
        }, DispatcherPriority.Loaded);
    }
}
