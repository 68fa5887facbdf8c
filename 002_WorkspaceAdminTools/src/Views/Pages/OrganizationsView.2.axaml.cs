using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Views.Windows;

namespace WorkspaceAdminTools.Views.Pages;

public partial class OrganizationsView : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        global::Avalonia.Controls.INameScope nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
        this.OrganizationsGrid = (global::Avalonia.Controls.DataGrid?)(nameScope?.Find("OrganizationsGrid"));
        this.OrganizationDetailsScroll = (global::Avalonia.Controls.ScrollViewer?)(nameScope?.Find("OrganizationDetailsScroll"));
        this.RepairProvisioningPanel = (global::Avalonia.Controls.StackPanel?)(nameScope?.Find("RepairProvisioningPanel"));
        this.RepairProvisioningButton = (global::Avalonia.Controls.Button?)(nameScope?.Find("RepairProvisioningButton"));
        this.FixApiButton = (global::Avalonia.Controls.Button?)(nameScope?.Find("FixApiButton"));
        this.OrganizationDetailsUpIndicator = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("OrganizationDetailsUpIndicator"));
        this.OrganizationDetailsDownIndicator = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("OrganizationDetailsDownIndicator"));
        this.DiagnosticsScroll = (global::Avalonia.Controls.ScrollViewer?)(nameScope?.Find("DiagnosticsScroll"));
        this.DiagnosticsUpIndicator = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("DiagnosticsUpIndicator"));
        this.DiagnosticsDownIndicator = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("DiagnosticsDownIndicator"));
        this.ManagementGroupsGovernanceCard = (global::Avalonia.Controls.Border?)(nameScope?.Find("ManagementGroupsGovernanceCard"));
        this.ManagementGroupsGrid = (global::Avalonia.Controls.DataGrid?)(nameScope?.Find("ManagementGroupsGrid"));
        this.CorePairingOwnerCard = (global::Avalonia.Controls.Border?)(nameScope?.Find("CorePairingOwnerCard"));
        this.CorePairingEntryPanel = (global::Avalonia.Controls.StackPanel?)(nameScope?.Find("CorePairingEntryPanel"));
        this.CorePairingCodeTextBox = (global::Avalonia.Controls.TextBox?)(nameScope?.Find("CorePairingCodeTextBox"));
        this.CorePairingConfirmationPanel = (global::Avalonia.Controls.Border?)(nameScope?.Find("CorePairingConfirmationPanel"));
        this.CorePairingTitleText = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("CorePairingTitleText"));
        this.CorePairingRequesterText = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("CorePairingRequesterText"));
        this.CorePairingScopeText = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("CorePairingScopeText"));
        this.CorePairingPermissionsList = (global::Avalonia.Controls.ItemsControl?)(nameScope?.Find("CorePairingPermissionsList"));
        this.CoreConnectionStatusPanel = (global::Avalonia.Controls.Border?)(nameScope?.Find("CoreConnectionStatusPanel"));
        this.CoreConnectionStatusText = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("CoreConnectionStatusText"));
        this.ExtendCoreConnectionButton = (global::Avalonia.Controls.Button?)(nameScope?.Find("ExtendCoreConnectionButton"));
        this.CoreIntegrationConnectionValue = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("CoreIntegrationConnectionValue"));
        this.CoreIntegrationExecutorValue = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("CoreIntegrationExecutorValue"));
        this.CoreIntegrationPendingValue = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("CoreIntegrationPendingValue"));
        this.CoreIntegrationHealthMessage = (global::Avalonia.Controls.TextBlock?)(nameScope?.Find("CoreIntegrationHealthMessage"));
        this.CoreIntegrationQueueCard = (global::Avalonia.Controls.Border?)(nameScope?.Find("CoreIntegrationQueueCard"));
        this.CoreIntegrationQueueList = (global::Avalonia.Controls.ItemsControl?)(nameScope?.Find("CoreIntegrationQueueList"));
        this.GenericIdsGovernanceCard = (global::Avalonia.Controls.Border?)(nameScope?.Find("GenericIdsGovernanceCard"));
        this.GenericIdsGrid = (global::Avalonia.Controls.DataGrid?)(nameScope?.Find("GenericIdsGrid"));
        this.GenericIdEmailComboBox = (global::Avalonia.Controls.ComboBox?)(nameScope?.Find("GenericIdEmailComboBox"));
        this.GenericIdDisplayNameComboBox = (global::Avalonia.Controls.ComboBox?)(nameScope?.Find("GenericIdDisplayNameComboBox"));
        this.GenericIdOwnerComboBox = (global::Avalonia.Controls.ComboBox?)(nameScope?.Find("GenericIdOwnerComboBox"));
        this.GenericIdManagementGroupComboBox = (global::Avalonia.Controls.ComboBox?)(nameScope?.Find("GenericIdManagementGroupComboBox"));
        this.FreelancersGovernanceCard = (global::Avalonia.Controls.Border?)(nameScope?.Find("FreelancersGovernanceCard"));
        this.FreelancersGrid = (global::Avalonia.Controls.DataGrid?)(nameScope?.Find("FreelancersGrid"));
        this.FreelancerEmailComboBox = (global::Avalonia.Controls.ComboBox?)(nameScope?.Find("FreelancerEmailComboBox"));
        this.FreelancerDisplayNameComboBox = (global::Avalonia.Controls.ComboBox?)(nameScope?.Find("FreelancerDisplayNameComboBox"));
        this.FreelancerPmComboBox = (global::Avalonia.Controls.ComboBox?)(nameScope?.Find("FreelancerPmComboBox"));
        this.FreelancerManagementGroupComboBox = (global::Avalonia.Controls.ComboBox?)(nameScope?.Find("FreelancerManagementGroupComboBox"));
    }

    private static void AddIfWorkspaceFile(string? candidate, List<string> candidates)
    {
        if (!string.IsNullOrWhiteSpace(candidate))
        {
            candidates.Add(candidate);
        }
    }

    internal static TextBox CreateStandardWorkspacePathTextBox(string? storedPath, string normalPlaceholder)
    {
        bool managed = ManagedResourcePathService.IsManagedPath(storedPath);
        return new TextBox
        {
            Text = managed ? string.Empty : storedPath,
            PlaceholderText = managed
                ? "Imported deployment file — browse or paste a path to replace"
                : normalPlaceholder
        };
    }
}
