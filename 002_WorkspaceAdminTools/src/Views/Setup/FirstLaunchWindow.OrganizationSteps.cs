/*
 * Drives the organization parts of the first-launch setup window. It suggests a cloud organization
 * to add, pushes restored local profiles up to the cloud, redeems recovery codes, and builds the
 * Organizations and Management Groups step views. The methods share the window's fields: the cloud
 * session, the local organization context, the set of profiles needing notification setup, the
 * recovery status text, the deferral flag and the current step. Handlers change that state and
 * then call RenderCurrentStep to rebuild the page. Local profiles are matched to cloud
 * organizations by domain, normalized through OrganizationProfileValidator.NormalizeDomain and
 * compared without regard to case, never by name or id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Organizations;

namespace WorkspaceAdminTools.Views.Setup;

public partial class FirstLaunchWindow : Window
{
    /// <summary>
    /// Returns a cloud organization in the session whose primary domain has no local profile yet,
    /// or null when there is no session or every session domain is already configured. The
    /// preferred id wins only if its domain is still unconfigured; otherwise the first unconfigured
    /// one in session order is used. For example, with a preferred A (a.com) and B (b.com), and a
    /// local profile for A.COM, the case-insensitive set already holds a.com, so B is returned.
    /// </summary>
    private CloudSessionOrganization? GetSuggestedCloudOrganization()
    {
        if (_setupCloudSession == null)
        {
            return null;
        }

        // Built from all local organizations, disabled ones included, so a disabled profile's
        // domain still counts as configured here.
        var configuredDomains = _organizationContext.Current.Organizations
            .Select(item => OrganizationProfileValidator.NormalizeDomain(item.Domain))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The preferred id is compared ordinally, so unlike domains it must match case exactly.
        if (!string.IsNullOrWhiteSpace(_preferredSetupCloudOrganizationId))
        {
            var preferred = _setupCloudSession.Organizations.FirstOrDefault(item =>
                string.Equals(item.OrganizationId, _preferredSetupCloudOrganizationId, StringComparison.Ordinal));

            if (preferred != null
                && !configuredDomains.Contains(
                    OrganizationProfileValidator.NormalizeDomain(preferred.PrimaryDomain)))
            {
                return preferred;
            }
        }

        return _setupCloudSession.Organizations.FirstOrDefault(item =>
            !configuredDomains.Contains(
                OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain)));
    }

    /// <summary>
    /// Each of these two helpers reruns the whole suggestion lookup rather than sharing one result;
    /// both give null when nothing is suggested.
    /// </summary>
    private string? GetSuggestedCloudOrganizationName()
    {
        return GetSuggestedCloudOrganization()?.DisplayName;
    }

    private string? GetSuggestedCloudOrganizationDomain()
    {
        return GetSuggestedCloudOrganization()?.PrimaryDomain;
    }

    /// <summary>
    /// Makes sure every restored profile has a matching cloud organization the signed-in account
    /// can reach, creating any that are missing and then refreshing the session. A 409 Conflict
    /// stops the loop with an InvalidOperationException; profiles handled before it stay created,
    /// and the session refresh at the end is skipped. Other failures propagate unchanged.
    /// </summary>
    private async System.Threading.Tasks.Task ReconcileImportedOrganizationsWithCloudAsync(IReadOnlyList<WorkspaceAdminTools.Models.Organizations.OrganizationProfile> restoredOrganizations)
    {
        var client = new WorkspaceAuditApiClient(_setupIdentity);
        // Fetched once before the loop; organizations created below are not added to this list.
        var authorized = await client.GetOrganizationsAsync();

        foreach (var organization in restoredOrganizations)
        {
            var normalizedDomain = OrganizationProfileValidator.NormalizeDomain(organization.Domain);
            var alreadyAuthorized = authorized.Any(item =>
                string.Equals(OrganizationProfileValidator.NormalizeDomain(item.PrimaryDomain), normalizedDomain, StringComparison.OrdinalIgnoreCase));

            if (alreadyAuthorized)
            {
                continue;
            }

            try
            {
                await client.CreateOrganizationAsync(
                    organization.DisplayName,
                    organization.Domain);

                // Recorded only after a successful create; this set feeds
                // HasOrganizationsRequiringNotificationSetup, which the step flow uses when
                // choosing the next step.
                _organizationsRequiringNotificationSetup.Add(organization.Id);
            }
            catch (CloudApiException exception)
                when (exception.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                throw new InvalidOperationException(
                    $"A Workspace Admin Tools organization " +
                    $"already exists for {organization.Domain}, but this " +
                    $"Google account is not authorized for it. " +
                    $"Ask an existing Owner to invite this " +
                    $"account or use organization recovery. " +
                    $"A duplicate organization was not created.",
                    exception);
            }
        }

        await RefreshSetupCloudSessionAsync();
    }

    /// <summary>
    /// Runs the recovery-code dialog and redeems the code against the cloud. A cancelled or blank
    /// entry returns without touching any state; otherwise every outcome sets the status text and
    /// re-renders the current step.
    /// </summary>
    private async System.Threading.Tasks.Task OpenSetupRecoveryAsync()
    {
        var dialog = new WorkspaceAdminTools.Views.Dialogs.RecoveryCodeDialog();
        var code = await dialog.ShowDialog<string?>(this);

        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        try
        {
            var client = new WorkspaceAuditApiClient(_setupIdentity);
            // The code is trimmed so stray spaces pasted around it do not change what is sent.
            var result = await client.RedeemRecoveryCodeAsync(code.Trim());
            _recoveryStatusText = result.Message;
            // The session is reloaded so a recovered organization shows up in the suggestion and
            // the not-configured list on the next render.
            _setupCloudSession = await client.GetSessionAsync();
            RenderCurrentStep();
        }
        catch (CloudAccessDeniedException)
        {
            _recoveryStatusText = "Recovery could not be completed. Verify the signed-in Google account and recovery code.";
            RenderCurrentStep();
        }
        catch (Exception exception)
        {
            _recoveryStatusText = $"Recovery failed: {exception.Message}";
            RenderCurrentStep();
        }
    }

    /// <summary>
    /// Builds the Organizations step. It shows one row with an Edit button per enabled local
    /// profile and one orange button per session organization whose domain no enabled profile uses.
    /// When both lists are empty it shows a red notice instead. The header counts only enabled
    /// profiles.
    /// </summary>
    private Control CreateOrganizationsStep()
    {
        var enabled = _organizationContext.Current.EnabledOrganizations.ToArray();
        var organizationsPanel = new StackPanel { Spacing = 10 };

        foreach (var organization in enabled)
        {
            var row = new Border
            {
                Background = Brush.Parse("#F8FAFC"),
                BorderBrush = Brush.Parse("#DDE2E8"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14)
            };

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var text = new StackPanel { Spacing = 3 };

            text.Children.Add(new TextBlock
            {
                Text = $"{organization.DisplayName} — Configured",
                FontWeight = FontWeight.SemiBold
            });

            text.Children.Add(new TextBlock
            {
                Text = $"{organization.Domain} · {organization.ConnectorDisplayName}",
                Foreground = Brush.Parse("#667085")
            });

            grid.Children.Add(text);

            var editButton = new Button
            {
                Content = "Edit",
                Tag = organization,
                Padding = new Thickness(14, 8),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            grid.Children.Add(editButton);
            row.Child = grid;
            organizationsPanel.Children.Add(row);

            // Reads back the row just added to put the Edit button in the grid's second column and
            // wire its click; the lambda captures this iteration's organization, because each
            // foreach pass gets its own variable.
            if (organizationsPanel.Children[^1] is Border builtRow &&
                builtRow.Child is Grid builtGrid)
            {
                var builtButton = builtGrid.Children.OfType<Button>().FirstOrDefault();
                if (builtButton != null)
                {
                    Grid.SetColumn(builtButton, 1);
                    builtButton.Click += async (_, _) =>
                    {
                        await OpenOrganizationEditSetupAsync(organization);
                    };
                }
            }
        }

        // Unlike GetSuggestedCloudOrganization, only enabled profiles count here, so a cloud
        // organization matched only by a disabled profile is listed as not configured.
        var configuredDomains = enabled
            .Select(organization =>
                OrganizationProfileValidator.NormalizeDomain(organization.Domain))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // With no session the source is an empty collection, so only local rows can appear.
        var notConfigured = (_setupCloudSession?.Organizations ?? [])
            .Where(organization =>
                !configuredDomains.Contains(
                    OrganizationProfileValidator.NormalizeDomain(organization.PrimaryDomain)))
            .ToArray();

        var addOrganizationButton = new Button
        {
            Content = "Add New Org",
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush.Parse("#1565C0"),
            Foreground = Brushes.White,
            Padding = new Thickness(14, 8)
        };

        var continueButton = new Button
        {
            Content = "Continue anyway",
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 8)
        };

        // Moves forward to the next visible step; on the last step it stays there.
        continueButton.Click += (_, _) => { _currentStep = WorkspaceAdminTools.Services.Setup.FirstLaunchStepFlow.Next(_currentStep, HasOrganizationsRequiringNotificationSetup()); RenderCurrentStep(); };
        // Passing null opens the editor in add mode, titled "Add Organization".
        addOrganizationButton.Click += async (_, _) => await OpenOrganizationEditSetupAsync(null);

        foreach (var organization in notConfigured)
        {
            var configureButton = new Button
            {
                Content = $"{organization.DisplayName} — Not configured — Click to configure",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 12),
                Background = Brush.Parse("#FFF7ED"),
                Foreground = Brush.Parse("#9A3412"),
                BorderBrush = Brush.Parse("#FDBA74"),
                BorderThickness = new Thickness(1),
                Tag = organization.OrganizationId
            };
            // Opens the same add-mode editor as "Add New Org", since no local profile exists yet
            // for this cloud organization.
            configureButton.Click += async (_, _) => await OpenOrganizationEditSetupAsync(null);
            organizationsPanel.Children.Add(configureButton);
        }

        // The notice appears only when there is nothing at all to show, neither local rows nor
        // cloud buttons.
        if (enabled.Length == 0 && notConfigured.Length == 0)
        {
            organizationsPanel.Children.Add(new TextBlock
            {
                Text = "No organizations are available to configure.",
                Foreground = Brushes.Firebrick
            });
        }

        return CreateStepPanel(
            "Organizations",
            "Configure at least one organization for this computer. Organizations already assigned to your signed-in account are linked by primary domain rather than recreated. Select exactly one local connector: Google API or GAM. Email archive to Google Groups requires Google API, Groups Migration API, Groups Settings API and delegated apps.groups.migration on the Directory service account. Open API setup / scopes on the Organization page for enablement links and the exact scopes for each service account.",
            new TextBlock
            {
                Text = $"{enabled.Length:N0} enabled organization(s)",
                FontSize = 18,
                FontWeight = FontWeight.SemiBold
            },
            organizationsPanel,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { addOrganizationButton, continueButton } });
    }

    /// <summary>
    /// Opens the Organizations page in a modal window to add or edit one profile, then refreshes
    /// local data and redraws. The view model gets the setup identity and
    /// RefreshSetupCloudSessionAsync as its refresh callback, and recovery started inside the page
    /// runs this window's OpenSetupRecoveryAsync.
    /// </summary>
    private async System.Threading.Tasks.Task OpenOrganizationEditSetupAsync(WorkspaceAdminTools.Models.Organizations.OrganizationProfile? organization)
    {
        var viewModel = new WorkspaceAdminTools.ViewModels.Pages.OrganizationsViewModel(_setupIdentity, RefreshSetupCloudSessionAsync)
        {
            SelectedOrganization = organization
        };

        viewModel.OpenRecoveryAction = OpenSetupRecoveryAsync;
        // RefreshAsync loads the page's own organization list, so the selection is pointed at the
        // loaded instance with the same Id. If none matches, it falls back to the object that was
        // passed in.
        await viewModel.RefreshAsync();
        viewModel.SelectedOrganization = viewModel.Organizations.FirstOrDefault(item => item.Id == organization?.Id) ?? organization;
        viewModel.SelectSection("Organization");

        var view = new WorkspaceAdminTools.Views.Pages.OrganizationsView
        {
            DataContext = viewModel
        };

        var dialog = new Window
        {
            Title = organization is null ? "Add Organization" : $"Edit {organization.DisplayName}",
            Width = 1100,
            Height = 780,
            MinWidth = 900,
            MinHeight = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Padding = new Thickness(24),
                Child = view
            }
        };

        // The setup-verification scope covers exactly the time the modal is open and is disposed
        // when it closes, even if showing it throws.
        using (WorkspaceAdminTools.Services.Authorization.OrganizationExecutionAuthorizationGuard.BeginSetupVerification())
        {
            await dialog.ShowDialog(this);
        }

        // Refreshed before rendering, so the redrawn step shows what was added or saved.
        await _organizationContext.RefreshAsync();
        RenderCurrentStep();
    }

    /// <summary>
    /// Builds the Management Groups step: explanatory cards, a now-or-later choice, and one
    /// Configure button per enabled organization. The buttons are shown only while the choice is
    /// "now", and the choice is kept in _managementGroupsSetupDeferred, so it survives re-renders.
    /// </summary>
    private Control CreateManagementGroupsStep()
    {
        var organizationButtons = new StackPanel { Spacing = 8 };

        foreach (var organization in _organizationContext.Current.EnabledOrganizations)
        {
            var button = new Button
            {
                Content = $"Configure {organization.DisplayName}",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 10)
            };

            button.Click += async (_, _) =>
            {
                // In the Demo the page reads and writes the Demo's current organization, so that is the
                // one being configured while the window is open; the one before is set back after it.
                var previousDemoOrganization = DemoIsolationGate.IsActive ? DemoModeRuntime.OrganizationKey : null;
                // The switch and the restore both depend on the same non-null check, so when the
                // Demo is inactive or has no current key, nothing is switched or restored.
                if (previousDemoOrganization is not null) DemoModeRuntime.SetOrganization(organization.Domain);
                // The finally block restores the earlier Demo organization even if the governance
                // page throws.
                try { await OpenOrganizationGovernanceAsync(organization); }
                finally { if (previousDemoOrganization is not null) DemoModeRuntime.SetOrganization(previousDemoOrganization); }
            };

            organizationButtons.Children.Add(button);
        }

        // Only the notice is added when there are no enabled organizations, so in "now" mode the
        // user sees why there is nothing to click.
        if (organizationButtons.Children.Count == 0)
        {
            organizationButtons.Children.Add(new TextBlock
            {
                Text = "No enabled organizations are available.",
                Foreground = Brushes.Firebrick
            });
        }

        var configureNow = new RadioButton
        {
            Content = "Configure Management Groups now",
            GroupName = "ManagementGroupSetupChoice",
            IsChecked = !_managementGroupsSetupDeferred,
            FontWeight = FontWeight.SemiBold
        };

        var setupLater = new RadioButton
        {
            Content = "Set up later in Organization → Management Groups",
            GroupName = "ManagementGroupSetupChoice",
            IsChecked = _managementGroupsSetupDeferred
        };

        // The flag changes only on the checked transition. The handler for the button being
        // unchecked leaves it alone, and the other button's checked event sets the new value. Both
        // handlers then recompute visibility.
        configureNow.IsCheckedChanged += (_, _) =>
        {
            if (configureNow.IsChecked == true)
            {
                _managementGroupsSetupDeferred = false;
            }

            organizationButtons.IsVisible = !_managementGroupsSetupDeferred;
        };

        setupLater.IsCheckedChanged += (_, _) =>
        {
            if (setupLater.IsChecked == true)
            {
                _managementGroupsSetupDeferred = true;
            }

            organizationButtons.IsVisible = !_managementGroupsSetupDeferred;
        };

        // Sets the initial visibility from the stored flag, since the change handlers fire only on
        // later toggles.
        organizationButtons.IsVisible = !_managementGroupsSetupDeferred;

        // The step body stacks the plain-language card, the scope card, both radio buttons, and
        // then the per-organization buttons in that order.
        return CreateStepPanel(
            "Management Groups",
            "Tell WAT which team is responsible for each set of people and accounts. Start with your major departments unless your organization assigns responsibility another way.",
            new Border
            {
                Background = Brush.Parse("#EFF6FF"),
                BorderBrush = Brush.Parse("#B5D3F5"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = "In plain language", FontSize = 18, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = "A Management Group is a responsibility list inside WAT. It answers: “Who is responsible for these employees, shared accounts, Generic IDs, and freelancers?”",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = "Example: Finance",
                            FontSize = 18,
                            FontWeight = FontWeight.SemiBold,
                            Margin = new Thickness(0, 6, 0, 0)
                        },
                        new TextBlock
                        {
                            Text = "Create a Finance Management Group. Add Finance employees and accounts to it, choose the Finance leader as the group head, and select the WAT administrators who handle Finance requests. WAT can then send Finance-related reviews, reminders, and follow-up work to the right people.",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        }
                    }
                }
            },
            new Border
            {
                Background = Brush.Parse("#F8FAFC"),
                BorderBrush = Brush.Parse("#DDE2E8"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Child = new StackPanel
                {
                    Spacing = 7,
                    Children =
                    {
                        new TextBlock { Text = "What this changes—and what it does not", FontSize = 18, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = "WAT uses the group to organize reports and account lists, identify the responsible team, and route reminders and Action Center follow-up. Creating a Management Group does not move anyone in Google Workspace, change a Google OU, grant Google permissions, or change a person's WAT role.",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = "You may optionally connect a Management Group to a Google OU so WAT can match its members. The group can also be different from your OU structure—for example, Contractors may span several OUs but still have one responsible team.",
                            Foreground = Brush.Parse("#667085"),
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = "Recommended starting point",
                            FontSize = 18,
                            FontWeight = FontWeight.SemiBold,
                            Margin = new Thickness(0, 6, 0, 0)
                        },
                        new TextBlock
                        {
                            Text = "Create one group for each major department that owns its own account decisions: for example Finance, Human Resources, Technology, and Operations. If that does not fit, use regions, clients, or projects instead.",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        }
                    }
                }
            },
            configureNow,
            setupLater,
            organizationButtons);
    }
}
