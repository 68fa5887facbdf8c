/*
 * Runs three first-launch steps: provisioning and verifying an organization notification address,
 * accepting organization terms, and choosing which organizations from a deployment package to
 * restore. ConfigureNotifications creates a group or adds an alias to an existing backing group,
 * then lists groups or aliases again to confirm the address exists. Only after that does it record
 * the configuration on the cloud organization matched by primary domain, and only then marks the
 * shared state as verified. SelectOrganizationsToImportAsync shows a modal checkbox dialog and
 * returns the chosen domains, where an empty array means nothing to import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Being async void, it cannot be awaited, so the catch block turns every failure into status
    /// text instead of letting it escape.
    /// </summary>
    private async void ConfigureNotifications()
    {
        try
        {
            var notificationAddress = notificationAddressBox.Text?.Trim() ?? string.Empty;
            var securityEmail = securityEmailBox.Text?.Trim() ?? string.Empty;
            // The only format check is a non-blank value containing '@'. The security email is
            // trimmed but not validated at all.
            if (string.IsNullOrWhiteSpace(notificationAddress) || !notificationAddress.Contains('@'))
            {
                status.Foreground = Brushes.Firebrick;
                status.Text = "Enter a valid notification address.";
                return;
            }

            // Alias mode attaches the address to an existing group, so it cannot proceed until a
            // backing group has been chosen.
            if (state.UseAlias && string.IsNullOrWhiteSpace(state.BackingGroup))
            {
                status.Foreground = Brushes.Firebrick;
                status.Text = "Select the existing Google Group that will receive the alias.";
                return;
            }

            // The button stays disabled while the awaits run so provisioning cannot start twice.
            // Every failure path turns it back on, while success leaves it disabled.
            provisionButton.IsEnabled = false;
            status.Foreground = Brush.Parse("#475467");
            status.Text = "Provisioning notification address...";
            var groups = new WorkspaceAdminTools.Services.Admin.GroupAdminService();
            // The operation's result is not taken as proof. It is used only to choose the failure
            // message if the listing below cannot find the address.
            var operation = state.UseAlias
                ? await groups.ChangeAliasAsync(selectedOrganization.organization, state.BackingGroup, notificationAddress, true)
                : await groups.CreateGroupAsync(selectedOrganization.organization, notificationAddress,
                    "Workspace Admin Tools Notifications",
                    "Organization notification address for Workspace Admin Tools.");
            // Provisioning counts as done only if a later listing succeeds and contains the
            // address under a case-insensitive match. A failed listing counts as not provisioned
            // even when the operation itself succeeded.
            bool provisioned;
            if (state.UseAlias)
            {
                var aliases = await groups.ListAliasesAsync(selectedOrganization.organization, state.BackingGroup);
                provisioned = aliases.Item2.Success && aliases.Item1.Any(item =>
                    string.Equals(item.Alias, notificationAddress, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                var workspaceGroups = await groups.ListGroupsAsync(selectedOrganization.organization,
                    OrganizationPermission.GroupsView);
                provisioned = workspaceGroups.Item2.Success && workspaceGroups.Item1.Any(item =>
                    string.Equals(item.Email, notificationAddress, StringComparison.OrdinalIgnoreCase));
            }

            if (!provisioned)
            {
                status.Foreground = Brushes.Firebrick;
                // A successful operation whose address is not listed reports a verification
                // failure. A failed operation reports its StandardError.
                status.Text = operation.Success
                    ? "The operation completed, but the notification address could not be verified."
                    : $"Provisioning failed: {operation.StandardError}";
                provisionButton.IsEnabled = true;
                return;
            }

            // If no cloud organization shares the selected domain, the throw lands in the catch
            // block. The group or alias already exists by then, but the state is not marked
            // verified.
            var api = new WorkspaceAuditApiClient(_setupIdentity);
            var cloudOrganizations = await api.GetOrganizationsAsync();
            var cloudOrganization = cloudOrganizations.FirstOrDefault(item =>
                string.Equals(item.PrimaryDomain, selectedOrganization.organization.Domain, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("The cloud organization could not be resolved.");
            // The cloud record stores the backing group as the target for an alias and the address
            // itself for a plain group, along with the security email.
            await new WorkspaceAuditApiClient(_setupIdentity).UpdateNotificationConfigurationAsync(
                cloudOrganization.OrganizationId,
                notificationAddress,
                state.UseAlias ? "GroupAlias" : "Group",
                state.UseAlias ? state.BackingGroup : notificationAddress,
                securityEmail,
                "Verified");
            // The state changes only after the cloud update returns, so Verified never becomes
            // true without a stored configuration.
            state.NotificationAddress = notificationAddress;
            state.SecurityNotificationEmail = securityEmail;
            state.Verified = true;
            state.StatusText = "Notification address verified. Cloud email delivery is not configured yet.";
            status.Foreground = Brush.Parse("#166534");
            status.Text = state.StatusText;
            provisionButton.Content = "Verified";
        }
        catch (Exception ex)
        {
            status.Foreground = Brushes.Firebrick;
            status.Text = $"Unable to configure notifications: {ex.Message}";
            provisionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Terms are loaded before _currentTerms is read. If membership or terms cannot be resolved,
    /// the accept button stays visible so the user can try again.
    /// </summary>
    private async Task AcceptOrganizationTermsAsync(
        OrganizationProfile organization,
        TextBlock statusText)
    {
        try
        {
            await EnsureTermsLoadedAsync();
            var cloudOrganization = ResolveCloudMembership(organization);
            if (cloudOrganization == null || _currentTerms == null)
            {
                statusText.Text = "Cloud organization membership could not be resolved.";
                statusText.Foreground = Brush.Parse("#B42318");
                return;
            }

            var api = new WorkspaceAuditApiClient(_setupIdentity);
            var status = await api.AcknowledgeOrganizationTermsAsync(
                cloudOrganization.OrganizationId,
                _currentTerms.Version);
            // The returned acceptance is cached under the organization's terms key, so later
            // lookups for this organization see it as accepted.
            _termsAcceptance[GetOrganizationTermsKey(organization)] = status;
            statusText.Text = $"Accepted by {status.AcceptedByEmail}. " +
                              "Owners have been notified.";
            statusText.Foreground = Brush.Parse("#166534");
            // The button is hidden only on success. Exceptions fall through to the catch and leave
            // it in place.
            acceptButton.IsVisible = false;
        }
        catch (Exception ex)
        {
            statusText.Text = $"Terms could not be accepted. {ex.Message}";
            statusText.Foreground = Brush.Parse("#B42318");
        }
    }

    private async Task<string[]> SelectOrganizationsToImportAsync(
        IReadOnlyList<OrganizationProfile> packageOrganizations,
        IReadOnlyCollection<string> authorizedDomains)
    {
        // A package with no organizations skips the dialog and imports every authorized domain.
        if (packageOrganizations.Count == 0)
        {
            return authorizedDomains.ToArray();
        }

        // Domains are compared case-insensitively, so a package domain in different casing still
        // counts as authorized.
        var authorized = authorizedDomains.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = packageOrganizations.Select(organization =>
        {
            // Unauthorized organizations appear unchecked and disabled, so they can never be part
            // of the returned selection.
            var available = authorized.Contains(organization.Domain);
            var check = new CheckBox
            {
                Content = available
                    ? $"{organization.Name} ({organization.Domain})"
                    : $"{organization.Name} ({organization.Domain}) - not authorized",
                IsChecked = available,
                IsEnabled = available
            };
            var note = new TextBlock
            {
                Text = check.IsEnabled
                    ? "Restore this organization on this computer."
                    : "Not available to this signed-in WAT account.",
                Foreground = Brush.Parse("#667085"), Margin = new Thickness(28, 0, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            // Each row keeps its checkbox and domain together, so the selected domains can be read
            // straight from the checkbox states.
            return (organization, domain: organization.Domain, check, note);
        }).ToArray();
        // If no package organization is authorized, there is nothing to offer, and an empty result
        // is returned without opening the dialog.
        if (rows.All(row => row.check.IsChecked != true))
        {
            return Array.Empty<string>();
        }

        // Declared null first so the local function below can capture it. The null guard covers
        // any call made before it is assigned.
        Button? importButton = null;
        var cancelButton = new Button { Content = "Cancel import", Padding = new Thickness(16, 8) };
        void UpdateImportButton()
        {
            if (importButton != null)
            {
                // Import is enabled only while at least one row is checked. For example, clearing
                // the last checked box disables it.
                importButton.IsEnabled = rows.Any(row => row.check.IsChecked == true);
            }
        }
        importButton = new Button { Content = "Import selected", Background = Brush.Parse("#1565C0"), Foreground = Brushes.White, Padding = new Thickness(16, 8) };
        foreach (var row in rows)
        {
            row.check.IsCheckedChanged += (_, _) => UpdateImportButton();
        }
        // Syncs the button with the initial check states. Because of the earlier check, at least
        // one row is checked, so it starts enabled.
        UpdateImportButton();
        var rowsPanel = new StackPanel { Spacing = 8 };
        foreach (var row in rows)
        {
            rowsPanel.Children.Add(new Border
            {
                Background = Brush.Parse("#F8FAFC"),
                BorderBrush = Brush.Parse("#DDE2E8"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
                Child = new StackPanel { Spacing = 4, Children = { row.check, row.note } }
            });
        }

        var dialog = new Window
        {
            Title = "Choose Organizations",
            Width = 620, Height = 620, MinWidth = 520, MinHeight = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Thickness(28), Child = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Choose organizations to restore",
                            FontSize = 26, FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text = "Only checked organizations will be configured on this computer. " +
                                   "You can skip an organization even if you are an Owner or Administrator " +
                                   "and the deployment package contains it.",
                            Foreground = Brush.Parse("#667085"), TextWrapping = TextWrapping.Wrap
                        },
                        new ScrollViewer
                        {
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                            Content = rowsPanel
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Children = { cancelButton, importButton }
                        }
                    }
                }
            }
        };
        importButton.Click += (_, _) =>
        {
            // Returns the checked domains in package order.
            dialog.Close(rows.Where(row => row.check.IsChecked == true)
                .Select(row => row.domain).ToArray());
        };
        // Cancelling returns an empty array, which callers see the same way as choosing nothing.
        cancelButton.Click += (_, _) => dialog.Close(Array.Empty<string>());
        var selectedDomains = await dialog.ShowDialog<string[]>(this);
        // Closing the window without either button gives a null result, which is normalized to an
        // empty array.
        return selectedDomains ?? Array.Empty<string>();
    }
}
