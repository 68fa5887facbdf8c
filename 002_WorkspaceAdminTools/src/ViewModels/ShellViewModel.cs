/*
 * Holds the shell's bindable application title, organization name, current page and status text,
 * each generated as an observable property with a fixed starting value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace WorkspaceAdminTools.ViewModels;

public partial class ShellViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotNull]
    private string? _applicationTitle = "Workspace Admin Tools";

    [ObservableProperty]
    [NotNull]
    private string? _organizationName = "WorkspaceAdminTools";

    [ObservableProperty]
    [NotNull]
    private string? _currentPage = "Overview";

    [ObservableProperty]
    [NotNull]
    private string? _status = "Ready";
}
