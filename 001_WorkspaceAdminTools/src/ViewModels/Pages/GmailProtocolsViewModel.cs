/*
 * Reads and changes one user's Gmail POP and IMAP settings in the active organization. Choosing a
 * user whose resolved value looks like an email address starts a load, which copies the service's
 * settings into five bindable fields. The apply command checks a permission and asks for
 * high-impact confirmation. It then sends those same five fields back through the same
 * GmailAdvancedSettingsService instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages
{
    public sealed partial class GmailProtocolsViewModel : GmailViewModel
    {
        private readonly GmailAdvancedSettingsService _service = new();

        protected override string DiagnosticKey => "gmail-settings";
        protected override string FeatureName => "Gmail POP / IMAP";
        protected override OrganizationPermission UserSuggestionPermission => OrganizationPermission.GmailProtocolsView;

        public ObservableCollection<string> PopWindows { get; } = new(ValueListSelections.PopWindows);
        public ObservableCollection<string> PopDispositions { get; } = new(ValueListSelections.PopDispositions);
        public ObservableCollection<string> ExpungeBehaviors { get; } = new(ValueListSelections.ExpungeBehaviors);

        /// <summary>
        /// These defaults stay in place until a load succeeds. Because Apply sends whatever the
        /// fields hold, applying without a successful load writes these values.
        /// </summary>
        [ObservableProperty] private string _popAccessWindow = "disabled";
        [ObservableProperty] private string _popDisposition = "leaveInInbox";
        [ObservableProperty] private bool _imapEnabled;
        [ObservableProperty] private bool _imapAutoExpunge = true;
        [ObservableProperty] private string _imapExpungeBehavior = "archive";

        protected override void OnUserChanged(string value)
        {
            // Partial or malformed input starts no load. The load is started without being
            // awaited, so the view-model is not held up while the user value is being edited.
            if (LooksLikeEmailAddress(ResolveUserEmail(value)))
            {
                _ = LoadSettings();
            }
        }

        [RelayCommand]
        private async Task LoadSettings()
        {
            var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
            var email = ResolveUserEmail();
            // With no active organization or an empty resolved email, the command ends silently
            // and shows no dialog.
            if (organization is null || email.Length == 0) return;

            var result = await _service.GetProtocolsAsync(organization, email);
            // Drops a reply that arrives after the selected user has changed. If a load for one
            // address is still pending when another address is chosen, the older result must not
            // overwrite the fields shown for the newer one.
            if (email != ResolveUserEmail()) return;
            if (!result.Result.Success) { await DialogService.ShowAsync("Could not Load POP / IMAP", result.Result.StandardError); return; }
            PopAccessWindow = result.Settings.PopAccessWindow;
            PopDisposition = result.Settings.PopDisposition;
            ImapEnabled = result.Settings.ImapEnabled;
            ImapAutoExpunge = result.Settings.ImapAutoExpunge;
            ImapExpungeBehavior = result.Settings.ImapExpungeBehavior;
        }

        [RelayCommand]
        private async Task ApplySettings()
        {
            // The permission check runs first, so a user without the change permission never
            // reaches the confirmation dialog.
            if (!await RequireTaskPermissionAsync(OrganizationPermission.GmailProtocolsChange, "Gmail POP / IMAP")) return;

            var organization = OrganizationContextService.Instance.Current.ActiveOrganization;
            if (organization is null || ResolveUserEmail().Length == 0) return;
            if (!await DialogService.ConfirmHighImpactAsync("Apply POP / IMAP Settings?", organization.DisplayName, ResolveUserEmail(), $"Updates Gmail protocol access. POP: {PopAccessWindow}. IMAP: {(ImapEnabled ? "Enabled" : "Disabled")}.", "Apply")) return;

            var result = await _service.ApplyProtocolsAsync(organization, ResolveUserEmail(), new GmailProtocolSettings { PopAccessWindow = PopAccessWindow, PopDisposition = PopDisposition, ImapEnabled = ImapEnabled, ImapAutoExpunge = ImapAutoExpunge, ImapExpungeBehavior = ImapExpungeBehavior });
            // Only a failure is reported. A successful update leaves the fields as they are and
            // shows nothing.
            if (!result.Success) await DialogService.ShowAsync("POP / IMAP Update Failed", result.StandardError);
        }
    }
}
