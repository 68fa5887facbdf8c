/*
 * A selectable row for one Gmail source label, whose name is a slash-separated path. Every
 * selection change reports the row to the owner's callback. ApplyToDescendants copies a parent's
 * selection onto every label nested under its path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Services.Admin;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>One selectable Gmail source label. Children include and clear their complete descendant tree.</summary>
public sealed partial class ArchiveSourceLabelRow : ObservableObject
{
    private readonly Action<ArchiveSourceLabelRow> changed;
    public ArchiveSourceLabelRow(GmailArchiveSourceLabel label, Action<ArchiveSourceLabelRow> changed) { this.changed = changed; Id = label.Id; Name = label.Name; }
    public string Id { get; }
    public string Name { get; }
    /// <summary>
    /// Indents three spaces per slash and shows the last segment, so "A/B/C" shows six spaces then
    /// "C".
    /// </summary>
    public string DisplayName => new string(' ', Name.Count(static item => item == '/') * 3) + Name.Split('/').Last();
    [ObservableProperty] private bool _isSelected;
    partial void OnIsSelectedChanged(bool value) => changed(this);
    internal static void ApplyToDescendants(IEnumerable<ArchiveSourceLabelRow> choices, ArchiveSourceLabelRow parent)
    {
        // Appending "/" to the prefix keeps "Work" from matching "Workshop". Each descendant whose
        // value changes fires its own callback.
        foreach (var descendant in choices.Where(x => x.Name.StartsWith(parent.Name + "/", System.StringComparison.Ordinal))) descendant.IsSelected = parent.IsSelected;
    }
}
