/*
 * Presents a list of navigation entries and eight open commands for the Gmail subtools. Each
 * command only forwards to a callback that the host assigns, so the hub does nothing until those
 * callbacks are set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// Gmail operator hub. A launchpad over the Gmail subtools. The hub
/// performs no Google mutations of its own — it hands each tile back to
/// its host through an [Action].
/// </summary>
public partial class GmailHubViewModel : ViewModelBase
{
    /// <summary>
    /// The source generator turns this into a notifying Tools property. It starts as an empty
    /// array, so bindings see no entries rather than null until the host supplies the list.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry> _tools
        = System.Array.Empty<WorkspaceAdminTools.Models.Navigation.ShellNavigationEntry>();

    /// <summary>
    /// These are assigned by the host after construction. Any callback left null turns its matching
    /// command into a silent no-op.
    /// </summary>
    public System.Action? OpenDelegationAction { get; set; }
    public System.Action? OpenVacationAction { get; set; }
    public System.Action? OpenForwardingAction { get; set; }
    public System.Action? OpenSendAsAction { get; set; }
    public System.Action? OpenSignatureAction { get; set; }
    public System.Action? OpenFiltersAction { get; set; }
    public System.Action? OpenProtocolsAction { get; set; }
    public System.Action? OpenArchiveAction { get; set; }

    /// <summary>
    /// Each generated command, such as OpenDelegationCommand, calls its callback through ?. and has
    /// no CanExecute check, so it stays enabled even while its callback is unassigned.
    /// </summary>
    [RelayCommand] private void OpenDelegation() => OpenDelegationAction?.Invoke();
    [RelayCommand] private void OpenVacation() => OpenVacationAction?.Invoke();
    [RelayCommand] private void OpenForwarding() => OpenForwardingAction?.Invoke();
    [RelayCommand] private void OpenSendAs() => OpenSendAsAction?.Invoke();
    [RelayCommand] private void OpenSignature() => OpenSignatureAction?.Invoke();
    [RelayCommand] private void OpenFilters() => OpenFiltersAction?.Invoke();
    [RelayCommand] private void OpenProtocols() => OpenProtocolsAction?.Invoke();
    [RelayCommand] private void OpenArchive() => OpenArchiveAction?.Invoke();
}
