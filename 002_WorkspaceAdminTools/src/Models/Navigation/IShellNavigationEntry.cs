using System.Windows.Input;
using Avalonia.Media;

namespace WorkspaceAdminTools.Models.Navigation;

/// <summary>
/// What a shell navigation entry shows and runs.
/// </summary>
public interface IShellNavigationEntry
{
    string Title { get; }
    Geometry Icon { get; }
    ICommand Command { get; }
    string Description { get; }
}
