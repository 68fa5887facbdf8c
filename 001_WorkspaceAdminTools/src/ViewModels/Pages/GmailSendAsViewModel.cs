/*
 * Lists, adds and removes a user's Gmail Send-As aliases. Each action runs on in-memory demo state
 * while DemoIsolationGate.IsActive, and otherwise calls SendAsService against the active
 * organization after a high-impact confirmation. Both add and remove end by calling ViewAliases,
 * so the Aliases collection is rebuilt from the source rather than patched in place.
 * SendAsTechnicalDetails shows the service's standard error when there is one, and the command
 * preview otherwise. The public commands check the change permission first, then hand off to
 * AddAsync or RemoveAsync.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GmailSendAsViewModel : GmailViewModel
{
	private readonly SendAsService _service = new();

	[ObservableProperty]
	private string _aliasEmail = "";

	[ObservableProperty]
	private string _displayName = "";

	[ObservableProperty]
	private string _sendAsTechnicalDetails = "";

	[ObservableProperty]
	private bool _isAddingAlias;

	[ObservableProperty]
	private GmailSendAsAlias? _selectedAlias;

	public ObservableCollection<GmailSendAsAlias> Aliases { get; } = new();

	protected override string DiagnosticKey => "gmail-settings";

	protected override string FeatureName => "Gmail Send-As";

	protected override OrganizationPermission UserSuggestionPermission =>
		OrganizationPermission.GmailSendAsView;

	/// <summary>
	/// A primary alias can never be removed, so this is false for it as well as for no selection.
	/// </summary>
	public bool CanRemoveSelectedAlias
		=> SelectedAlias is not null && !SelectedAlias.IsPrimary;

	/// <summary>
	/// CanRemoveSelectedAlias is computed from SelectedAlias, so bindings need this notification
	/// whenever the selection changes.
	/// </summary>
	partial void OnSelectedAliasChanged(GmailSendAsAlias? value)
		=> OnPropertyChanged(nameof(CanRemoveSelectedAlias));

	[RelayCommand]
	private async Task ViewAliases()
	{
		if (DemoIsolationGate.IsActive)
		{
			DemoWorkspaceFeatureState.EnsureRuntime();

			if (string.IsNullOrWhiteSpace(UserEmail))
			{
				return;
			}

			// Demo mode rebuilds the list with no error dialog, and returns silently when no user
			// email is set.
			Aliases.Clear();

			foreach (var a in DemoWorkspaceFeatureState.SendAsFor(
				ResolveUserEmail()))
			{
				Aliases.Add(a);
			}

			SendAsTechnicalDetails =
				"Demo Mode — Send-As loaded from isolated in-memory state.";

			await Task.CompletedTask;
			return;
		}

		var organization =
			OrganizationContextService.Instance.Current.ActiveOrganization;

		if (organization is null ||
			!IsSupported ||
			string.IsNullOrWhiteSpace(UserEmail))
		{
			await DialogService.ShowAsync(
				"Send-As Unavailable",
				AvailabilityMessage);

			return;
		}

		// The email is captured before the list is rebuilt, because the reloaded items are new
		// objects and can only be matched by address.
		var selectedEmail = SelectedAlias?.Email;

		var (aliases, result) = await _service.ListAsync(
			organization,
			ResolveUserEmail());

		// The error text takes precedence over the preview whenever the service wrote any standard
		// error.
		SendAsTechnicalDetails =
			result.StandardError.Length > 0
				? result.StandardError
				: result.CommandPreview;

		// The list is replaced with whatever the service returned, even when Success is false; the
		// failure dialog comes afterwards.
		Aliases.Clear();

		foreach (var alias in aliases)
		{
			Aliases.Add(alias);
		}

		// The selection is restored by case-insensitive match on the email. For example, a
		// selected "Sales@x" matches a reloaded "sales@x". If the alias is gone, or nothing was
		// selected, SelectedAlias becomes null.
		SelectedAlias = string.IsNullOrWhiteSpace(selectedEmail)
			? null
			: Aliases.FirstOrDefault(item =>
				string.Equals(
					item.Email,
					selectedEmail,
					StringComparison.OrdinalIgnoreCase));

		if (!result.Success)
		{
			await DialogService.ShowAsync(
				"Send-As Failed",
				result.StandardError);
		}
	}

	[RelayCommand]
	private void BeginAddAlias()
	{
		AliasEmail = "";
		DisplayName = "";
		// Clearing the selection also refreshes CanRemoveSelectedAlias through
		// OnSelectedAliasChanged.
		SelectedAlias = null;
		IsAddingAlias = true;
	}

	[RelayCommand]
	private void CancelAddAlias()
	{
		AliasEmail = "";
		DisplayName = "";
		IsAddingAlias = false;
	}

	[RelayCommand]
	private async Task AddAlias()
	{
		if (!await RequireTaskPermissionAsync(
			OrganizationPermission.GmailSendAsChange,
			"Gmail Send-As"))
		{
			return;
		}

		await AddAsync();
	}

	[RelayCommand]
	private async Task RemoveSelectedAlias()
	{
		if (!await RequireTaskPermissionAsync(
			OrganizationPermission.GmailSendAsChange,
			"Gmail Send-As"))
		{
			return;
		}

		// The command has no CanExecute, so it re-checks the same rule as CanRemoveSelectedAlias.
		if (SelectedAlias is null || SelectedAlias.IsPrimary)
		{
			return;
		}

		await RemoveAsync(SelectedAlias.Email);
	}

	private async Task AddAsync()
	{
		if (DemoIsolationGate.IsActive)
		{
			DemoWorkspaceFeatureState.EnsureRuntime();

			if (string.IsNullOrWhiteSpace(UserEmail) ||
				string.IsNullOrWhiteSpace(AliasEmail))
			{
				return;
			}

			DemoModeRuntime.EnsureOrganizationWriteAllowed();

			var merged = DemoWorkspaceFeatureState.SendAsFor(
				ResolveUserEmail());

			var alias = AliasEmail.Trim();

			// An entry with the same address is dropped first, so re-adding "Team@x" as "team@x"
			// replaces it instead of duplicating it.
			merged.RemoveAll(x =>
				x.Email.Equals(
					alias,
					StringComparison.OrdinalIgnoreCase));

			// A blank display name falls back to the trimmed alias address.
			merged.Add(new GmailSendAsAlias(
				alias,
				string.IsNullOrWhiteSpace(DisplayName)
					? alias
					: DisplayName.Trim(),
				"accepted",
				false,
				false));

			IsAddingAlias = false;
			await ViewAliases();
			return;
		}

		var organization =
			OrganizationContextService.Instance.Current.ActiveOrganization;

		if (organization is null ||
			!IsSupported)
		{
			await DialogService.ShowAsync(
				"Send-As Unavailable",
				AvailabilityMessage);

			return;
		}

		// Unlike the demo path, missing addresses here produce a dialog instead of a silent
		// return.
		if (string.IsNullOrWhiteSpace(UserEmail) ||
			string.IsNullOrWhiteSpace(AliasEmail))
		{
			await DialogService.ShowAsync(
				"Email Required",
				"Enter the user and Send-As email addresses.");

			return;
		}

		var confirmed = await DialogService.ConfirmHighImpactAsync(
			"Add Send-As Alias?",
			organization.DisplayName,
			ResolveUserEmail(),
			$"Adds {AliasEmail.Trim()} as a Gmail Send-As identity.",
			"Add");

		if (!confirmed)
		{
			return;
		}

		// DisplayName is sent trimmed even when empty; the demo path's fallback to the alias is
		// not applied here.
		var result = await _service.AddAsync(
			organization,
			ResolveUserEmail(),
			AliasEmail.Trim(),
			DisplayName.Trim());

		SendAsTechnicalDetails =
			result.StandardError.Length > 0
				? result.StandardError
				: result.CommandPreview;

		if (!result.Success)
		{
			await DialogService.ShowAsync(
				"Send-As Failed",
				result.StandardError);

			return;
		}

		// The add form closes only on success, so after a failure the entered values remain for
		// correction.
		IsAddingAlias = false;

		NotificationService.ShowSuccess(
			"Send-As updated",
			"The alias was added. It may require verification.");

		await ViewAliases();
	}

	private async Task RemoveAsync(string aliasEmail)
	{
		if (DemoIsolationGate.IsActive)
		{
			DemoWorkspaceFeatureState.EnsureRuntime();
			DemoModeRuntime.EnsureOrganizationWriteAllowed();

			// The predicate also skips primary entries, so a primary alias survives even if its
			// address is passed in.
			DemoWorkspaceFeatureState.SendAsFor(ResolveUserEmail())
				.RemoveAll(x =>
					x.Email.Equals(
						aliasEmail,
						StringComparison.OrdinalIgnoreCase) &&
					!x.IsPrimary);

			SelectedAlias = null;
			await ViewAliases();
			return;
		}

		var organization =
			OrganizationContextService.Instance.Current.ActiveOrganization;

		if (organization is null ||
			!IsSupported)
		{
			await DialogService.ShowAsync(
				"Send-As Unavailable",
				AvailabilityMessage);

			return;
		}

		// Missing addresses end the removal without any dialog.
		if (string.IsNullOrWhiteSpace(UserEmail) ||
			string.IsNullOrWhiteSpace(aliasEmail))
		{
			return;
		}

		var confirmed = await DialogService.ConfirmHighImpactAsync(
			"Remove Send-As Alias?",
			organization.DisplayName,
			ResolveUserEmail(),
			$"Removes {aliasEmail} from the user's Gmail Send-As identities.",
			"Remove");

		if (!confirmed)
		{
			return;
		}

		var result = await _service.RemoveAsync(
			organization,
			ResolveUserEmail(),
			aliasEmail);

		SendAsTechnicalDetails =
			result.StandardError.Length > 0
				? result.StandardError
				: result.CommandPreview;

		if (!result.Success)
		{
			await DialogService.ShowAsync(
				"Send-As Failed",
				result.StandardError);

			return;
		}

		// Clearing the selection before the reload means ViewAliases has no email to restore.
		SelectedAlias = null;

		NotificationService.ShowSuccess(
			"Send-As updated",
			"The alias was removed.");

		await ViewAliases();
	}
}
