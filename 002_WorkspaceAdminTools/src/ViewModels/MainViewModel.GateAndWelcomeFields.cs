/*
 * Holds the bindable state for the license and organization gates, the signed-in user and sign-in
 * progress, and the multi-step welcome setup that collects an organization name and domain plus
 * connector settings, either GAM paths or Google service-account details. The CommunityToolkit
 * source generator turns each private field into a public property that raises change
 * notifications, so views bound to this view model refresh only when code assigns the generated
 * property, not the field.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Oauth2.v2;
using Google.Apis.Requests;
using Google.Apis.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using WorkspaceAdminTools.Models;
using WorkspaceAdminTools.Models.Identity;
using WorkspaceAdminTools.Models.Enrollment;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Utilities;
using WorkspaceAdminTools.Views;
using SetOrgConfigModel = WorkspaceAdminTools.Models.SetOrgConfig;
using Color = Avalonia.Media.Color;

using GooglePaths = WorkspaceAdminTools.Services.GoogleServices.GooglePaths;
using WorkspaceAdminTools.Services.GoogleServices.Licensing;
namespace WorkspaceAdminTools.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Assigning the generated property also raises change notifications for SidebarWidth and
    /// IsLicenseGateVisible, so views bound to those derived values refresh whenever this gate flag
    /// changes; the next two gate flags follow the same pattern.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarWidth))]
    [NotifyPropertyChangedFor(nameof(IsLicenseGateVisible))]
    private bool _isExpiredLicenseGateVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarWidth))]
    [NotifyPropertyChangedFor(nameof(IsLicenseGateVisible))]
    private bool _isOverSeatLicenseGateVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarWidth))]
    [NotifyPropertyChangedFor(nameof(IsLicenseGateVisible))]
    private bool _isDisabledOrganizationGateVisible;

    /// <summary>
    /// Nullable, so bindings and code that read this property must handle the case where no user
    /// has been set.
    /// </summary>
    [ObservableProperty]
    private AuthenticatedUser? _authenticatedUser;
    
    [ObservableProperty]
    private bool _isSigningIn;

    [ObservableProperty]
    private string _googleSignInCountdown;

    [ObservableProperty]
    private string _identityStatus;
    
    [ObservableProperty]
    private bool _hasMainAccess;

    [ObservableProperty]
    private bool _hasNoOrganizationAccess;

    [ObservableProperty]
    private bool _isWelcomeSetupVisible;

    [ObservableProperty]
    private bool _isWelcomeLocalConnectorSetup;

    [ObservableProperty]
    private bool _isCreatingWelcomeOrganization;

    [ObservableProperty]
    private string _welcomeOrganizationName;

    [ObservableProperty]
    private string _welcomeOrganizationDomain;

    /// <summary>
    /// An int field starts at zero unless a constructor or initializer assigns another value, so
    /// code reading the current welcome step before any assignment sees step zero.
    /// </summary>
    [ObservableProperty]
    private int _welcomeSetupStep;

    [ObservableProperty]
    private string _welcomeConnectorType;

    [ObservableProperty]
    private string _welcomeGamExecutablePath;

    [ObservableProperty]
    private string _welcomeGamConfigurationDirectory;

    [ObservableProperty]
    private string _welcomeGamSection;

    [ObservableProperty]
    private bool _isDetectingWelcomeGam;

    [ObservableProperty]
    private string _welcomeGamDetectionStatus;

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountPath;

    [ObservableProperty]
    private string _welcomeGoogleAdministratorEmail;

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountProjectId;

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountEmail;

    [ObservableProperty]
    private string _welcomeGoogleServiceAccountClientId;

    /// <summary>
    /// Kept as its own observable flag rather than derived from the three service-account fields
    /// above, so it must be set alongside them for views bound to it to stay consistent.
    /// </summary>
    [ObservableProperty]
    private bool _hasWelcomeGoogleServiceAccountMetadata;

    [ObservableProperty]
    private bool _welcomeGoogleApiOverridesEnabled;

    [ObservableProperty]
    private string _welcomeGoogleDirectoryServiceAccountPath;
}
