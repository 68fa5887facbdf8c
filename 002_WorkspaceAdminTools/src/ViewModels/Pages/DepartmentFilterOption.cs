using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Represents a selectable department/facility option used as a filter.
/// Changing IsSelected invokes the selection-changed callback.
/// </summary>
public partial class DepartmentFilterOption : ObservableObject
{
    public DepartmentFilterOption(string name, Action selectionChanged)
    {
        Name = name;
        _selectionChanged = selectionChanged;
    }

    public string Name { get; }

    [ObservableProperty]
    private bool _isSelected;

    private readonly Action _selectionChanged;

    /// <summary>
    /// The toolkit calls this only when the value actually changes, so setting the same value again
    /// does not fire the callback.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        // Invoked for both ticking and unticking; the callback receives no value and must read
        // IsSelected itself.
        _selectionChanged();
    }
}
