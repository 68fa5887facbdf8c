using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using Avalonia.Media;

namespace WorkspaceAdminTools.Models.Navigation;

/// <summary>Defines the metadata for a shell navigation item.</summary>
public sealed record ShellNavigationEntry(
    string Key,
    string Title,
    Geometry Icon,
    ICommand Command,
    string Description) : IShellNavigationEntry;
