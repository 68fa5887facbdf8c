/*
 * Acts as a launcher page for the Gmail settings areas. Each of the seven commands generated by
 * RelayCommand only invokes the matching Action property, so whichever code assigns those
 * properties decides what each command opens.
 */
using System;
using CommunityToolkit.Mvvm.Input;

namespace WorkspaceAdminTools.ViewModels.Pages
{
    public partial class GmailHubViewModel : ViewModelBase
    {
        /// <summary>
        /// Any of these actions may be left null. The matching command then does nothing instead of
        /// throwing.
        /// </summary>
        public Action? OpenDelegationAction { get; set; }
        public Action? OpenVacationAction { get; set; }
        public Action? OpenForwardingAction { get; set; }
        public Action? OpenSendAsAction { get; set; }
        public Action? OpenSignatureAction { get; set; }
        public Action? OpenFiltersAction { get; set; }
        public Action? OpenProtocolsAction { get; set; }

        [RelayCommand]
        private void OpenDelegation() => OpenDelegationAction?.Invoke();

        [RelayCommand]
        private void OpenVacation() => OpenVacationAction?.Invoke();

        [RelayCommand]
        private void OpenForwarding() => OpenForwardingAction?.Invoke();

        [RelayCommand]
        private void OpenSendAs() => OpenSendAsAction?.Invoke();

        [RelayCommand]
        private void OpenSignature() => OpenSignatureAction?.Invoke();

        [RelayCommand]
        private void OpenFilters() => OpenFiltersAction?.Invoke();

        [RelayCommand]
        private void OpenProtocols() => OpenProtocolsAction?.Invoke();
    }
}
