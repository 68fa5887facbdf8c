/*
 * Builds the whole Settings page in code. It also runs the page's identity-map,
 * external-connection and deployment-package actions. InitializeComponent creates a column of
 * cards whose controls bind by name to properties and commands of the data context. The few
 * controls that need code-behind are kept in fields. When the view loads, SettingsModel receives
 * AppSettings.Current; its setter makes that object the data context, fills the unbound password
 * box, and queues a background check of the identity-storage location. Click handlers walk the
 * pairing panels through entry, confirmation and status states. They call IdentityMapSyncService
 * for sync, export and import, and DeploymentPackageService for package export and import, after
 * authorization, option and password dialogs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WorkspaceAdminTools.Core;
using WorkspaceAdminTools.Services;

namespace WorkspaceAdminTools.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Set to true when a new model is assigned and back to false at the end of the queued
    /// identity-storage work started by the SettingsModel setter.
    /// </summary>
    private bool _loading = false;
    /// <summary>
    /// Stays null until the Loaded handler assigns SettingsModel.
    /// </summary>
    private AppSettings? _settingsModel;

    /// <summary>
    /// These controls are assigned by InitializeComponent, which runs before any handler or the
    /// Loaded event can touch them.
    /// </summary>
    private StackPanel CorePairingEntryPanel = null!;
    private TextBox CorePairingCodeTextBox = null!;
    private Border CorePairingConfirmationPanel = null!;
    private TextBlock CorePairingTitleText = null!;
    private TextBlock CorePairingRequesterText = null!;
    private TextBlock CorePairingScopeText = null!;
    private ItemsControl CorePairingPermissionsList = null!;
    private Border CoreConnectionStatusPanel = null!;
    private TextBlock CoreConnectionStatusText = null!;
    private Button ExtendCoreConnectionButton = null!;
    private TextBox IdentityMapSharedPathTextBox = null!;
    private TextBox IdentityMapPasswordTextBox = null!;

    public SettingsView()
    {
        InitializeComponent();
        // Each time the view loads, the current settings are reattached and the pairing area goes
        // back to its entry state with the other panels hidden.
        Loaded += async (_, __) =>
        {
            SettingsModel = AppSettings.Current;
            CorePairingEntryPanel.IsVisible = true;
            CorePairingConfirmationPanel.IsVisible = false;
            CoreConnectionStatusPanel.IsVisible = false;
            ExtendCoreConnectionButton.IsVisible = false;
        };
    }

    /// <summary>
    /// Parses the colour string into a new brush on every call.
    /// </summary>
    private static IBrush Hex(string color) => Brush.Parse(color);

    /// <summary>
    /// Returns the same button after attaching the handler, so wiring can happen inline inside
    /// collection initializers.
    /// </summary>
    private static Button Clicked(Button button, EventHandler<RoutedEventArgs> handler)
    {
        button.Click += handler;
        return button;
    }

    private static Border Card(Control child) => new Border
    {
        Background = Brushes.White,
        BorderBrush = Hex("#DDE2E8"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(22),
        Child = child
    };

    private static TextBlock SectionTitle(string text) => new TextBlock
    {
        Text = text,
        Foreground = Hex("#172033"),
        FontSize = 21,
        FontWeight = FontWeight.SemiBold
    };

    private static TextBlock SectionDescription(string text) => new TextBlock
    {
        Text = text,
        Foreground = Hex("#667085"),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// The row defaults to 0, and the column is left at 0, so labels sit in the first column of the
    /// grids below.
    /// </summary>
    private static TextBlock FieldLabel(string text, int row = 0) => new TextBlock
    {
        Text = text,
        Foreground = Hex("#475467"),
        VerticalAlignment = VerticalAlignment.Center,
        [Grid.RowProperty] = row
    };

    /// <summary>
    /// Named controls are created first so that the cards below can place them. Bindings such as
    /// "HeaderName" have no source until SettingsModel sets DataContext. Content is assigned only
    /// after every card exists.
    /// </summary>
    private void InitializeComponent()
    {
        CorePairingCodeTextBox = new TextBox { Name = "CorePairingCodeTextBox", Width = 220, PlaceholderText = "1234-5678" };
        CorePairingEntryPanel = new StackPanel
        {
            Name = "CorePairingEntryPanel",
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Enter the one-time connection code", Foreground = Hex("#475467") },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        CorePairingCodeTextBox,
                        Clicked(new Button { Content = "Review connection", Background = Hex("#1565C0"), Foreground = Brushes.White }, ReviewCorePairing_Click)
                    }
                }
            }
        };

        CorePairingTitleText = new TextBlock { Name = "CorePairingTitleText", FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        CorePairingRequesterText = new TextBlock { Name = "CorePairingRequesterText", Foreground = Hex("#475467"), TextWrapping = TextWrapping.Wrap };
        CorePairingScopeText = new TextBlock { Name = "CorePairingScopeText", Foreground = Hex("#8A4B12"), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        CorePairingPermissionsList = new ItemsControl { Name = "CorePairingPermissionsList" };
        CorePairingConfirmationPanel = new Border
        {
            Name = "CorePairingConfirmationPanel",
            IsVisible = false,
            Background = Hex("#F4F8F5"),
            BorderBrush = Hex("#B8D0C1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    CorePairingTitleText,
                    CorePairingRequesterText,
                    CorePairingScopeText,
                    CorePairingPermissionsList,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children =
                        {
                            Clicked(new Button { Content = "Cancel" }, CancelCorePairing_Click),
                            Clicked(new Button { Content = "Yes, connect this organization", Background = Hex("#1565C0"), Foreground = Brushes.White }, ConfirmCorePairing_Click)
                        }
                    }
                }
            }
        };

        CoreConnectionStatusText = new TextBlock { Name = "CoreConnectionStatusText", TextWrapping = TextWrapping.Wrap };
        ExtendCoreConnectionButton = Clicked(new Button
        {
            Name = "ExtendCoreConnectionButton",
            Content = "Extend connection for six months",
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Hex("#1565C0"),
            Foreground = Brushes.White
        }, ExtendCoreConnection_Click);
        CoreConnectionStatusPanel = new Border
        {
            Name = "CoreConnectionStatusPanel",
            IsVisible = false,
            Background = Hex("#EAF3FF"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = new StackPanel { Spacing = 8, Children = { CoreConnectionStatusText, ExtendCoreConnectionButton } }
        };

        IdentityMapSharedPathTextBox = new TextBox
        {
            Name = "IdentityMapSharedPathTextBox",
            PlaceholderText = "/Demo Storage/WAT Identity",
            [Grid.ColumnProperty] = 1
        };
        IdentityMapPasswordTextBox = new TextBox
        {
            Name = "IdentityMapPasswordTextBox",
            PasswordChar = '●',
            PlaceholderText = "At least 12 characters",
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            [Grid.ColumnSpanProperty] = 2
        };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
            Children =
            {
                new StackPanel
                {
                    Spacing = 5,
                    Children =
                    {
                        new TextBlock { Text = "Settings", Foreground = Hex("#172033"), FontSize = 28, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = "Configure preferences stored locally on this computer. Organization-wide administration is managed from the relevant organization pages.", Foreground = Hex("#667085"), FontSize = 15 }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 10,
                    Children =
                    {
                        new Button
                        {
                            Content = "Reset defaults",
                            [!Button.CommandProperty] = new Binding("ResetDefaultsCommand"),
                            Padding = new Thickness(16, 9)
                        },
                        new Button
                        {
                            Content = "Save settings",
                            [!Button.CommandProperty] = new Binding("SaveSettingsCommand"),
                            Background = Hex("#1565C0"),
                            Foreground = Brushes.White,
                            BorderBrush = Hex("#0D47A1"),
                            BorderThickness = new Thickness(1),
                            FontWeight = FontWeight.SemiBold,
                            Padding = new Thickness(18, 9)
                        }
                    }
                }
            }
        };

        var localDeviceNotice = new Border
        {
            Background = Hex("#EAF3FF"),
            BorderBrush = Hex("#B5D3F5"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = "Local device settings", FontWeight = FontWeight.SemiBold, Foreground = Hex("#244E78") },
                    new TextBlock { Text = "Preferences on this page are stored for the current operating-system user unless a section explicitly says otherwise.", Foreground = Hex("#475467"), FontSize = 12, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("LocalSettingsSummary"), Foreground = Hex("#244E78"), TextWrapping = TextWrapping.Wrap }
                }
            }
        };

        var externalConnection = Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = "External organization connection", Foreground = Hex("#172033"), FontSize = 21, FontWeight = FontWeight.SemiBold },
                SectionDescription("Only the WAT organization currently selected here will be connected. Every other WAT organization must be connected separately."),
                CorePairingEntryPanel,
                CorePairingConfirmationPanel,
                CoreConnectionStatusPanel
            }
        });
        externalConnection.IsVisible = false;

        var appearance = Card(new StackPanel
        {
            Spacing = 18,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        SectionTitle("Appearance"),
                        SectionDescription("Customize the first word shown in the header and window title. Workspace Admin Tools is fixed.")
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("220,180,*"),
                    ColumnSpacing = 18,
                    Children =
                    {
                        FieldLabel("Header name"),
                        new TextBox { [Grid.ColumnProperty] = 1, [!TextBox.TextProperty] = new Binding("HeaderName"), PlaceholderText = "OWL" },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 2,
                            Text = "Workspace Admin Tools",
                            Foreground = Hex("#475467"),
                            FontWeight = FontWeight.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            }
        });

        var deviceBehavior = Card(new StackPanel
        {
            Spacing = 18,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        SectionTitle("Device behavior"),
                        SectionDescription("Control local WAT behavior for this computer and operating-system user.")
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("220,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                    ColumnSpacing = 18,
                    RowSpacing = 14,
                    Children =
                    {
                        FieldLabel("Default export folder"),
                        new TextBox { [Grid.ColumnProperty] = 1, [!TextBox.TextProperty] = new Binding("DefaultOutputFolder"), PlaceholderText = "Folder used for WAT exports" },
                        FieldLabel("Directory contacts", 1),
                        new CheckBox { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 1, Content = "Refresh contacts when the page is opened", [!CheckBox.IsCheckedProperty] = new Binding("RefreshContactsOnOpen") },
                        FieldLabel("Directory comparisons", 2),
                        new CheckBox { [Grid.RowProperty] = 2, [Grid.ColumnProperty] = 1, Content = "Clear comparison results when leaving the page", [!CheckBox.IsCheckedProperty] = new Binding("ClearComparisonResultsOnLeave") },
                        FieldLabel("No-change results", 3),
                        new CheckBox { [Grid.RowProperty] = 3, [Grid.ColumnProperty] = 1, Content = "Show unchanged records in comparison results", [!CheckBox.IsCheckedProperty] = new Binding("ShowNoChangeResultsOnOpen") },
                        FieldLabel("Navigation", 4),
                        new CheckBox { [Grid.RowProperty] = 4, [Grid.ColumnProperty] = 1, Content = "Start with the navigation sidebar visible", [!CheckBox.IsCheckedProperty] = new Binding("OpenSidebarOnStartup") }
                    }
                }
            }
        });

        var resultTables = Card(new StackPanel
        {
            Spacing = 18,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        SectionTitle("Result tables"),
                        SectionDescription("Control how result tables retain their column layout across the application.")
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("220,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    ColumnSpacing = 18,
                    RowSpacing = 14,
                    Children =
                    {
                        FieldLabel("Column preferences"),
                        new CheckBox { [Grid.ColumnProperty] = 1, Content = "Remember visible and hidden columns between sessions", [!CheckBox.IsCheckedProperty] = new Binding("PersistResultColumns") },
                        new Button
                        {
                            [Grid.RowProperty] = 1,
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness(0, 8, 0, 0),
                            Content = "Reset all result columns",
                            [!Button.CommandProperty] = new Binding("ResetResultColumnsCommand"),
                            HorizontalAlignment = HorizontalAlignment.Left
                        }
                    }
                }
            }
        });

        var optionalTools = Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                SectionTitle("Optional tools"),
                SectionDescription("Hide administration tools your organizations do not use. Hidden tools remain configured and can be shown again later."),
                new CheckBox { Content = "Show Resource Calendars in Calendar tools", [!CheckBox.IsCheckedProperty] = new Binding("ShowResourceCalendarsInCalendarTools") }
            }
        });

        var recoveryAccess = Card(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 18,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        SectionTitle("Recovery access"),
                        SectionDescription("Use an organization recovery code when normal Owner access must be restored. This is a security recovery workflow, not a local preference, and it never bypasses Google sign-in.")
                    }
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Content = "Use recovery code",
                    [!Button.CommandProperty] = new Binding("UseRecoveryCodeCommand"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Classes = { "secondary" }
                }
            }
        });

        var softwareUpdates = Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        SectionTitle("Software updates"),
                        SectionDescription("Check GitHub Releases for verified Windows and macOS packages. Installation remains guided because these packages are not code-signed.")
                    }
                },
                new CheckBox { Content = "Periodically check GitHub for updates", [!CheckBox.IsCheckedProperty] = new Binding("SoftwareUpdateAutomaticChecksEnabled") },
                new CheckBox
                {
                    Content = "Automatically download verified update packages",
                    [!CheckBox.IsCheckedProperty] = new Binding("SoftwareUpdateAutomaticDownloadsEnabled"),
                    [!CheckBox.IsEnabledProperty] = new Binding("SoftwareUpdateAutomaticChecksEnabled")
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("220,160,*"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        FieldLabel("Check interval (hours)"),
                        new NumericUpDown
                        {
                            [Grid.ColumnProperty] = 1,
                            Minimum = 1,
                            Maximum = 168,
                            Increment = 1,
                            [!NumericUpDown.ValueProperty] = new Binding("SoftwareUpdateCheckIntervalHours")
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            Content = "Check for updates now",
                            [!Button.CommandProperty] = new Binding("CheckForUpdatesCommand"),
                            [!Button.IsEnabledProperty] = new Binding("!IsCheckingForUpdates"),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Classes = { "secondary" }
                        }
                    }
                },
                new TextBlock { [!TextBlock.TextProperty] = new Binding("SoftwareUpdateStatus"), Foreground = Hex("#475467"), TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    FontSize = 12,
                    Foreground = Hex("#B54708"),
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Unsigned application warning: macOS may require Control-click > Open or Privacy & Security > Open Anyway. Windows may require More info > Run anyway in SmartScreen. Only install packages downloaded and SHA-256 verified by this app."
                }
            }
        });

        var diagnostics = Card(new StackPanel
        {
            Spacing = 18,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        SectionTitle("Diagnostics and audit"),
                        SectionDescription("Control diagnostic logging, maintain the local application log, and verify the tamper-evident audit ledger.")
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("220,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                    ColumnSpacing = 18,
                    RowSpacing = 14,
                    Children =
                    {
                        FieldLabel("Logging level"),
                        new ComboBox
                        {
                            [Grid.ColumnProperty] = 1,
                            [!ComboBox.ItemsSourceProperty] = new Binding("LogLevelOptions"),
                            [!ComboBox.SelectedItemProperty] = new Binding("LogLevel")
                        },
                        FieldLabel("Application log", 1),
                        new SelectableTextBlock
                        {
                            [Grid.RowProperty] = 1,
                            [Grid.ColumnProperty] = 1,
                            [!SelectableTextBlock.TextProperty] = new Binding("LogFilePath"),
                            Foreground = Hex("#172033"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new Button
                        {
                            [Grid.RowProperty] = 2,
                            [Grid.ColumnProperty] = 1,
                            Content = "Clear application log",
                            [!Button.CommandProperty] = new Binding("ClearLogCommand"),
                            HorizontalAlignment = HorizontalAlignment.Left
                        }
                    }
                },
                new Button
                {
                    Content = "Verify tamper-evident audit ledger",
                    [!Button.CommandProperty] = new Binding("VerifyAuditLedgerCommand"),
                    HorizontalAlignment = HorizontalAlignment.Left
                }
            }
        });

        var localData = Card(new StackPanel
        {
            Spacing = 16,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        SectionTitle("Local application data"),
                        new TextBlock { Text = "These files are stored locally for the current operating-system user.", Foreground = Hex("#667085") }
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("190,*"),
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                    ColumnSpacing = 16,
                    RowSpacing = 12,
                    Children =
                    {
                        new TextBlock { Text = "Settings", Foreground = Hex("#667085") },
                        new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Binding("SettingsFilePath"), Foreground = Hex("#172033"), TextWrapping = TextWrapping.Wrap },
                        new TextBlock { [Grid.RowProperty] = 1, Text = "Synchronization history", Foreground = Hex("#667085") },
                        new TextBlock { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Binding("SyncHistoryFilePath"), Foreground = Hex("#172033"), TextWrapping = TextWrapping.Wrap },
                        new TextBlock { [Grid.RowProperty] = 2, Text = "Never Sync list", Foreground = Hex("#667085") },
                        new TextBlock { [Grid.RowProperty] = 2, [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Binding("NeverSyncFilePath"), Foreground = Hex("#172033"), TextWrapping = TextWrapping.Wrap }
                    }
                }
            }
        });

        var identityMap = Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                SectionTitle("Identity map"),
                SectionDescription("Customer-managed automatic storage is recommended. WAT encrypts identifiers and display labels in storage your organization controls, synchronizes administrators in the background, and keeps a protected local fallback for offline use. Halren receives only opaque WAT IDs and never receives this map or its password."),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("190,*,Auto"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    ColumnSpacing = 16,
                    RowSpacing = 10,
                    Children =
                    {
                        new TextBlock { Text = "Shared folder", Foreground = Hex("#667085"), VerticalAlignment = VerticalAlignment.Center },
                        IdentityMapSharedPathTextBox,
                        Clicked(new Button { [Grid.ColumnProperty] = 2, Content = "Choose Demo folder…", Padding = new Thickness(14, 8) }, ChooseIdentityMapFolder_Click),
                        new TextBlock { [Grid.RowProperty] = 1, Text = "Map password", Foreground = Hex("#667085"), VerticalAlignment = VerticalAlignment.Center },
                        IdentityMapPasswordTextBox
                    }
                },
                new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        Clicked(new Button { Content = "Enable automatic storage — Recommended", Padding = new Thickness(14, 8), Margin = new Thickness(0, 0, 8, 8) }, ConfigureIdentityMapSync_Click),
                        Clicked(new Button { Content = "Sync now", Padding = new Thickness(14, 8), Margin = new Thickness(0, 0, 8, 8) }, SyncIdentityMap_Click),
                        Clicked(new Button { Content = "Export identity map", Padding = new Thickness(14, 8), Margin = new Thickness(0, 0, 8, 8) }, ExportIdentityMap_Click),
                        Clicked(new Button { Content = "Import / merge identity map", Padding = new Thickness(14, 8), Margin = new Thickness(0, 0, 8, 8) }, ImportIdentityMap_Click)
                    }
                },
                new TextBlock
                {
                    Text = "Changes sync automatically after a short debounce. If storage is unavailable, WAT continues with its protected local copy, shows a throttled Offline warning, and retries later. Local-only storage works on one device but is not recommended for multi-admin organizations.",
                    Foreground = Hex("#667085"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        });

        var backupAndDeployment = Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                SectionTitle("Backup and deployment"),
                SectionDescription("Both deployment modes include portable settings, selected organization profiles, WAT Identity maps, and customer-managed storage locations. Complete Encrypted Deployment also includes identity-map sync passwords, credential material, and GAM configuration. Configuration Only requires password re-entry after restore. Cloud-authoritative data—including Management Groups, Sensitive Users, Never Sync, governance, and audit records—is never packaged."),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        Clicked(new Button { Content = "Export encrypted deployment package", Padding = new Thickness(16, 9) }, ExportDeploymentPackage_Click),
                        Clicked(new Button { Content = "Import deployment package", Padding = new Thickness(16, 9) }, ImportDeploymentPackage_Click)
                    }
                },
                new TextBlock
                {
                    Text = "Complete Encrypted Deployment contains sensitive administrative credentials. Store both the package and password securely.",
                    Foreground = Hex("#667085"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        });

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 16,
            Children =
            {
                header,
                new ScrollViewer
                {
                    [Grid.RowProperty] = 1,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Content = new StackPanel
                    {
                        Spacing = 16,
                        Margin = new Thickness(0, 0, 12, 20),
                        Children =
                        {
                            localDeviceNotice,
                            externalConnection,
                            appearance,
                            deviceBehavior,
                            resultTables,
                            optionalTools,
                            recoveryAccess,
                            softwareUpdates,
                            diagnostics,
                            localData,
                            identityMap,
                            backupAndDeployment
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Rejects blank paths, drive or filesystem roots, and paths under the Macintosh HD volume. Any
    /// other path that resolves is treated as usable.
    /// </summary>
    private static bool IsIdentityStoragePathUsable(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // GetFullPath throws on malformed input; the catch turns that into a rejection. A relative
        // path is resolved against the process's current directory.
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            // Both sides are trimmed of separators before comparing. "C:\" has full path and root
            // both trimming to "C:", so it is rejected. "/Users/a/share" trims to itself against
            // an empty root, so it passes unless it contains "/Volumes/Macintosh HD".
            return !(string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    (root ?? full).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase)
                || full.Contains($"{Path.DirectorySeparatorChar}Volumes{Path.DirectorySeparatorChar}Macintosh HD", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The getter uses the null-forgiving operator, so it yields null if read before the Loaded
    /// handler has run.
    /// </summary>
    public AppSettings SettingsModel
    {
        get => _settingsModel!;
        private set
        {
            // Assigning the same object again does nothing, so the background storage work is not
            // queued twice.
            if (_settingsModel == value)
                return;

            _settingsModel = value;
            _loading = true;
            // Replacing DataContext re-evaluates every binding built in InitializeComponent
            // against the new settings.
            DataContext = value;
            // The password box has no binding, so it is filled by hand here and after every
            // service call that may change the password.
            IdentityMapPasswordTextBox.Text = value.IdentityMapSyncPassword;
            if (!IsIdentityStoragePathUsable(value.IdentityMapSharedPath))
            {
                // If the stored shared path is unusable, the app switches to local identity
                // storage in the background on the UI thread. The password box is then refreshed
                // from the model.
                _ = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await global::WorkspaceAdminTools.Services.IdentityMapSyncService.EnableForLocalStorageAsync();
                    if (DataContext is AppSettings model)
                        IdentityMapPasswordTextBox.Text = model.IdentityMapSyncPassword;
                    _loading = false;
                }, DispatcherPriority.Background);
            }
            else
            {
                // For a usable path, the status check waits 1.5 seconds first. If the service
                // reports NeedsAttention, the sync settings are cleared and saved before falling
                // back to local storage, so the next open starts on the local path.
                _ = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await Task.Delay(1500);
                    var status = await IdentityMapSyncService.LoadStatusAsync();
                    if (status.NeedsAttention && DataContext is AppSettings model)
                    {
                        WorkspaceAdminTools.Services.LoggingService.Warning($"Identity-map sync needs attention during Settings open; using protected local fallback. {status.Message}");
                        model.IdentityMapSyncEnabled = false;
                        model.IdentityMapSharedPath = "";
                        model.IdentityMapSyncPassword = "";
                        model.Save();
                        await IdentityMapSyncService.EnableForLocalStorageAsync();
                        IdentityMapPasswordTextBox.Text = model.IdentityMapSyncPassword;
                    }
                    _loading = false;
                }, DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// A blank code still opens the confirmation panel, using it to show the requirement message;
    /// Cancel is the way back to entry. A service failure keeps the entry panel and shows the
    /// exception text in the status panel.
    /// </summary>
    private async void ReviewCorePairing_Click(object? sender, RoutedEventArgs e)
    {
        var code = (CorePairingCodeTextBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            CorePairingTitleText.Text = "Connection code required";
            CorePairingRequesterText.Text = "Workspace Admin Tools needs the one-time code shown by Halren before it can review or create an organization connection.";
            CorePairingScopeText.Text = "";
            CorePairingPermissionsList.ItemsSource = null;
            CorePairingEntryPanel.IsVisible = false;
            CorePairingConfirmationPanel.IsVisible = true;
            return;
        }
        try
        {
            // On success, the confirmation panel shows the request title, scope and the capability
            // names as a list.
            var request = await WorkspaceAdminTools.Services.CoreActionReceiver.ReviewPairingRequestAsync(code);
            CorePairingEntryPanel.IsVisible = false;
            CorePairingConfirmationPanel.IsVisible = true;
            CorePairingTitleText.Text = request.Title;
            CorePairingRequesterText.Text = "Halren has verified the one-time code and prepared these details.";
            CorePairingScopeText.Text = request.Scope;
            CorePairingPermissionsList.ItemsSource = request.CapabilityDisplayNames;
        }
        catch (Exception exception)
        {
            CorePairingEntryPanel.IsVisible = true;
            CorePairingConfirmationPanel.IsVisible = false;
            CoreConnectionStatusPanel.IsVisible = true;
            CoreConnectionStatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Reads the code box again, so the text confirmed is whatever the box holds when this button
    /// is pressed.
    /// </summary>
    private async void ConfirmCorePairing_Click(object? sender, RoutedEventArgs e)
    {
        var code = CorePairingCodeTextBox.Text ?? "";
        CorePairingEntryPanel.IsVisible = false;
        CorePairingConfirmationPanel.IsVisible = false;
        CoreConnectionStatusPanel.IsVisible = true;
        CoreConnectionStatusText.Text = "Finishing connection with Halren…";
        try
        {
            var result = await WorkspaceAdminTools.Services.CoreActionReceiver.CompletePendingPairingAsync(code);
            // The organization name comes from the "organizationName" entry of the result. If that
            // entry is missing, the text falls back to "this organization".
            CoreConnectionStatusText.Text = $"Halren is connected to {result["organizationName"]?.GetValue<string>() ?? "this organization"}.";
        }
        catch (Exception exception)
        {
            // On failure, the user is returned to code entry, and the status panel stays visible
            // with the error.
            CoreConnectionStatusText.Text = exception.Message;
            CorePairingEntryPanel.IsVisible = true;
            CorePairingConfirmationPanel.IsVisible = false;
            CoreConnectionStatusPanel.IsVisible = true;
        }
    }

    /// <summary>
    /// Returns the pairing area to its initial state and clears both the code and any status text.
    /// </summary>
    private void CancelCorePairing_Click(object? sender, RoutedEventArgs e)
    {
        CorePairingEntryPanel.IsVisible = true;
        CorePairingConfirmationPanel.IsVisible = false;
        CoreConnectionStatusPanel.IsVisible = false;
        CoreConnectionStatusText.Text = "";
        CorePairingCodeTextBox.Text = "";
    }

    /// <summary>
    /// Without a consented organization ID, the handler only shows a message beside the entry panel
    /// and makes no service call.
    /// </summary>
    private async void ExtendCoreConnection_Click(object? sender, RoutedEventArgs e)
    {
        var organizationId = WorkspaceAdminTools.Services.CoreActionReceiver.CurrentConsentedOrganizationId;
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            CorePairingEntryPanel.IsVisible = true;
            CorePairingConfirmationPanel.IsVisible = false;
            CoreConnectionStatusPanel.IsVisible = true;
            CoreConnectionStatusText.Text = "There is no current WAT organization connected to Halren.";
            return;
        }
        try
        {
            // The button stays disabled while the request runs and is re-enabled in finally, on
            // both success and failure.
            ExtendCoreConnectionButton.IsEnabled = false;
            await WorkspaceAdminTools.Services.CoreActionReceiver.ExtendConnectionAsync(organizationId);
            CoreConnectionStatusText.Text = "The connection to Halren has been extended for six months.";
        }
        catch (Exception exception)
        {
            CorePairingEntryPanel.IsVisible = false;
            CorePairingConfirmationPanel.IsVisible = false;
            CoreConnectionStatusPanel.IsVisible = true;
            CoreConnectionStatusText.Text = exception.Message;
        }
        finally
        {
            ExtendCoreConnectionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The typed password is copied into the model before the service runs. The box is then
    /// refreshed from the model, because the service may rewrite it.
    /// </summary>
    private async void ConfigureIdentityMapSync_Click(object? sender, RoutedEventArgs e)
    {
        SettingsModel.IdentityMapSyncPassword = IdentityMapPasswordTextBox.Text ?? "";
        await IdentityMapSyncService.ConfigureAndSyncAsync();
        IdentityMapPasswordTextBox.Text = SettingsModel.IdentityMapSyncPassword;
    }

    /// <summary>
    /// Same password hand-off as ConfigureIdentityMapSync_Click, followed by a user-initiated
    /// synchronization.
    /// </summary>
    private async void SyncIdentityMap_Click(object? sender, RoutedEventArgs e)
    {
        SettingsModel.IdentityMapSyncPassword = IdentityMapPasswordTextBox.Text ?? "";
        await IdentityMapSyncService.SynchronizeAsync(userInitiated: true);
        IdentityMapPasswordTextBox.Text = SettingsModel.IdentityMapSyncPassword;
    }

    /// <summary>
    /// A declined authorization prompt ends the action before any file picker appears. Cancelling
    /// the save picker leaves file null, and nothing is written.
    /// </summary>
    private async void ExportIdentityMap_Click(object? sender, RoutedEventArgs e)
    {
        if (!WorkspaceAdminTools.Services.PrivacyAuthorization.Authorize("Export WAT Identity Map", "Exporting the WAT Identity map creates an encrypted copy containing user identity mappings. The export package is encrypted, but it must still be stored and transferred only through approved channels.")) return;
        var top = this.GetVisualRoot() as Window;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Export encrypted WAT Identity map", SuggestedFileName = "wat_identity_map.watmap" });
        if (file?.Path.LocalPath is { } path)
        {
            try
            {
                // Encrypts with the password stored in the current settings, not the text in the
                // password box.
                await IdentityMapSyncService.ExportAsync(path, AppSettings.Current.IdentityMapSyncPassword);
            }
            catch (Exception ex)
            {
                // A failure to show the error dialog is swallowed, so the handler never throws
                // back into the click event.
                try
                {
                    await new WorkspaceAdminTools.DialogWindow($"Identity-map export failed: {ex.Message}", "WAT Identity Map", WorkspaceAdminTools.DialogButtons.Ok).ShowDialog(top);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Importing follows the same authorization, picker and error-dialog steps as export.
    /// AllowMultiple is false, so only the first file is used.
    /// </summary>
    private async void ImportIdentityMap_Click(object? sender, RoutedEventArgs e)
    {
        if (!WorkspaceAdminTools.Services.PrivacyAuthorization.Authorize("Import WAT Identity Map", "Importing an encrypted WAT Identity map may add or replace local user identity mappings. Use only a trusted map package and the correct package password.")) return;
        var top = this.GetVisualRoot() as Window;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Import encrypted WAT Identity map", AllowMultiple = false });
        if (files.Count > 0 && files[0].Path.LocalPath is { } path)
        {
            try
            {
                // persist: true is passed so the service saves the merged map. A null stored
                // password becomes an empty string.
                await IdentityMapSyncService.ImportAsync(path, AppSettings.Current.IdentityMapSyncPassword ?? "", persist: true);
            }
            catch (Exception ex)
            {
                try
                {
                    await new WorkspaceAdminTools.DialogWindow($"Identity-map import failed: {ex.Message}", "WAT Identity Map", WorkspaceAdminTools.DialogButtons.Ok).ShowDialog(top);
                }
                catch { }
            }
        }
    }

    private async void ChooseIdentityMapFolder_Click(object? sender, RoutedEventArgs e)
    {
        // Tries the control's TopLevel first, then the visual root, to get a storage provider. If
        // neither exists, a warning dialog appears, but only when the root is a Window.
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider ?? (VisualRoot as TopLevel)?.StorageProvider;
        if (storageProvider is null)
        {
            var warning = new DialogWindow("WAT could not open the folder chooser.", "Identity storage unavailable", DialogButtons.Ok);
            if (this.GetVisualRoot() is Window w) await warning.ShowDialog(w);
            return;
        }
        var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false, Title = "Choose shared WAT identity folder" });
        var selected = folders.FirstOrDefault();
        // Cancelling the folder picker leaves the settings unchanged.
        if (selected?.Path.LocalPath is not { } path) return;
        IdentityMapSharedPathTextBox.Text = path;
        // Falls back to AppSettings.Current if the data context is not an AppSettings instance.
        var model = DataContext as AppSettings ?? AppSettings.Current;
        model.IdentityMapSharedPath = path;
        model.IdentityMapSyncEnabled = true;
        model.IdentityMapSyncPassword = IdentityMapPasswordTextBox.Text ?? "";
        // The path, enabled flag and password are saved before ConfigureAndSyncAsync, so the
        // service sees the new location.
        model.Save();
        await IdentityMapSyncService.ConfigureAndSyncAsync();
        IdentityMapPasswordTextBox.Text = SettingsModel.IdentityMapSyncPassword;
    }

    /// <summary>
    /// A null option means the options dialog was dismissed or had no window to attach to.
    /// </summary>
    private async void ExportDeploymentPackage_Click(object? sender, RoutedEventArgs e)
    {
        var options = await ShowDeploymentOptionsAsync("Export Deployment Package");
        if (options is null) return;
        string? password = null;
        // Only the encrypted mode asks for authorization and a password. Configuration Only
        // exports with an empty password.
        if (options.Value == global::WorkspaceAdminTools.Services.DeploymentPackageService.ExportMode.EncryptedAndPortable)
        {
            if (!WorkspaceAdminTools.Services.PrivacyAuthorization.Authorize("Export WAT Deployment Package", "Exporting Complete Encrypted Deployment can include administrative credentials, encrypted identity maps, and organization profiles. Do not use Configuration Only unless credentials and identity-map contents should remain on this computer.")) return;
            if (VisualRoot is not Window passwordWindow) return;
            var encryptionPassword = await PromptForDeploymentPasswordAsync(passwordWindow, "Package Password", false);
            if (encryptionPassword is null) return;
            password = encryptionPassword;
        }
        var top = this.GetVisualRoot() as Window;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;
        // The suggested name and default extension follow the mode: "watdeploy" for the encrypted
        // package, "watconfig" otherwise.
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions {
            Title = "Export WAT deployment package",
            SuggestedFileName = options.Value == global::WorkspaceAdminTools.Services.DeploymentPackageService.ExportMode.EncryptedAndPortable ? "wat_deployment.watdeploy" : "wat_deployment.watconfig",
            DefaultExtension = options.Value == global::WorkspaceAdminTools.Services.DeploymentPackageService.ExportMode.EncryptedAndPortable ? "watdeploy" : "watconfig"
        });
        if (file?.Path.LocalPath is { } path)
        {
            try
            {
                await global::WorkspaceAdminTools.Services.DeploymentPackageService.ExportAsync(path, password ?? "", options.Value);
            }
            catch (Exception ex)
            {
                try
                {
                    await new WorkspaceAdminTools.DialogWindow($"Deployment-package export failed: {ex.Message}", "WAT", WorkspaceAdminTools.DialogButtons.Ok).ShowDialog(top);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// The choice is read from the static DialogWindow.LastResult after the dialog closes. Yes
    /// means a complete encrypted package, No means configuration only, and Cancel returns.
    /// </summary>
    private async void ImportDeploymentPackage_Click(object? sender, RoutedEventArgs e)
    {
        var dialogParent = VisualRoot as Window;
        if (dialogParent is null) return;
        await (new WorkspaceAdminTools.DialogWindow("Choose the appropriate package type.", "Import WAT Package", new[]
        {
            new WorkspaceAdminTools.DialogAction("Complete Encrypted Deployment", false, WorkspaceAdminTools.DialogResult.Yes),
            new WorkspaceAdminTools.DialogAction("Configuration Only", false, WorkspaceAdminTools.DialogResult.No),
            new WorkspaceAdminTools.DialogAction("Cancel", true, WorkspaceAdminTools.DialogResult.Cancel)
        }).ShowDialog(dialogParent));
        var useEncrypted = WorkspaceAdminTools.DialogWindow.LastResult == WorkspaceAdminTools.DialogResult.Yes;
        if (WorkspaceAdminTools.DialogWindow.LastResult == WorkspaceAdminTools.DialogResult.Cancel) return;
        var top = this.GetVisualRoot() as Window;
        bool macFileWorkaround =
            OperatingSystem.IsMacOS()
            || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.OSX);
        var thisStorageProvider = top?.StorageProvider
            ?? (VisualRoot as Window)?.StorageProvider;
        string? chosenPath = null;
        // On macOS, or when no usable storage provider exists, a custom file chooser limited to
        // the two package extensions is tried first.
        if (macFileWorkaround || thisStorageProvider is null || !thisStorageProvider.CanOpen)
        {
            if (dialogParent is not null)
            {
                var chooser = new WorkspaceAdminTools.Views.DeploymentImportFileChooserWindow(
                    "Choose a WAT deployment package",
                    new[] { "watdeploy", "watconfig" },
                    initialPath: "~/Desktop/wat_deployment.watdeploy");
                await chooser.ShowDialog(dialogParent);
                // A chosen complete encrypted package continues below through the shared checks.
                // If the custom chooser yields no existing file, execution falls through to the
                // standard picker below.
                if (useEncrypted && !string.IsNullOrWhiteSpace(chooser.Path) && File.Exists(chooser.Path))
                    chosenPath = chooser.Path;
                else if (!string.IsNullOrWhiteSpace(chooser.Path) && File.Exists(chooser.Path))
                {
                    // A Configuration Only package picked here is imported at once with an empty
                    // password and then returns. It skips the override checks that only the
                    // encrypted path runs.
                    var password = "";
                    try
                    {
                        await global::WorkspaceAdminTools.Services.DeploymentPackageService.ImportAsync(chooser.Path, password);
                        // When this view has no parent after the import, a new MainWindow is
                        // opened.
                        if (Parent is null)
                            new MainWindow().Show();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            await new WorkspaceAdminTools.DialogWindow($"Deployment-package import failed: {ex.Message}", "WAT", WorkspaceAdminTools.DialogButtons.Ok).ShowDialog(top);
                        }
                        catch { }
                    }
                    return;
                }
            }
        }
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider ?? top?.StorageProvider;
        // With no chosen path and no storage provider, the handler stops without a message.
        if (chosenPath is null && storageProvider is null) return;
        var files = chosenPath is null
            ? await storageProvider!.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Choose a WAT deployment package", AllowMultiple = false })
            : Array.Empty<IStorageFile>();
        // Uses the custom chooser's path if set, otherwise the first file from the standard
        // picker. Cancelling the picker yields no path, and nothing happens.
        if ((chosenPath ?? (files.Count > 0 ? files[0].Path.LocalPath : null)) is { } path)
        {
            var password = "";
            if (useEncrypted)
            {
                string? account;
                try
                {
                    // An unreadable package stops the import after an explanatory dialog, before
                    // any password is requested.
                    account = TryGetEmbeddedDeploymentOrganizationAccount(path);
                }
                catch (Exception ex)
                {
                    try
                    {
                        await new WorkspaceAdminTools.DialogWindow($"This WAT deployment package could not be read. The selected file may be from an older or incomplete WAT release. Export a new complete deployment package, then try Directory Edit again.\n\nDetails: {ex.Message}", "WAT · Directory Organization Override", WorkspaceAdminTools.DialogButtons.Ok).ShowDialog(top);
                    }
                    catch { }
                    return;
                }
                // When the package names no account, a signed-in account is chosen instead.
                account ??= ChooseSignedInAccount();
                // A complete encrypted import requires a Directory organization override for that
                // account. If there is none, the user is told and the import stops.
                var organizationOverride = await DirectoryOrganizationOverride.TryGetOverrideAsync(account);
                if (organizationOverride is null)
                {
                    try
                    {
                        await new WorkspaceAdminTools.DialogWindow("This deployment package does not contain a Directory organization override. Confirm a trusted override file before importing a complete deployment package.", "WAT · Directory Organization Override", WorkspaceAdminTools.DialogButtons.Ok).ShowDialog(top);
                    }
                    catch { }
                    return;
                }
                try
                {
                    // Any exception from the override confirmation cancels the import silently.
                    await DirectoryOrganizationOverride.EnsureOverrideAllowedAsync(account, DirectoryOrganizationOverride.Surface.DeploymentPackage, $"{DirectoryOrganizationOverride.SurfaceTitle(DirectoryOrganizationOverride.Surface.DeploymentPackage)} import", "Confirm a trusted Directory organization override before restoring a complete deployment package.");
                }
                catch { return; }
                if (VisualRoot is not Window passwordWindow) return;
                // A null result means the password prompt was cancelled.
                var decryptionPassword = await PromptForDeploymentPasswordAsync(passwordWindow, "Package Password", false);
                if (decryptionPassword is null) return;
                password = decryptionPassword;
            }
            try
            {
                // Configuration Only packages reach this call with an empty password.
                await global::WorkspaceAdminTools.Services.DeploymentPackageService.ImportAsync(path, password);
                if (Parent is null) new MainWindow().Show();
            }
            catch (Exception ex)
            {
                try { await new WorkspaceAdminTools.DialogWindow($"Deployment-package import failed: {ex.Message}", "WAT · Directory Organization Override", WorkspaceAdminTools.DialogButtons.Ok).ShowDialog(top); } catch { }
            }
        }
    }

    /// <summary>
    /// In evaluation mode, the encrypted mode is returned without showing a dialog.
    /// </summary>
    private async Task<global::WorkspaceAdminTools.Services.DeploymentPackageService.ExportMode?> ShowDeploymentOptionsAsync(string title)
    {
        if (global::WorkspaceAdminTools.Services.EvaluationMode.IsEffective) return global::WorkspaceAdminTools.Services.DeploymentPackageService.ExportMode.EncryptedAndPortable;
        var parent = VisualRoot as Window;
        if (parent is null)
        {
            // Without a visual root window, the parent is the active desktop window, else the
            // first visible one, else the main window. If none exists, null is returned and the
            // export does nothing.
            if (Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
                parent = lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.Windows.FirstOrDefault(window => window.IsVisible) ?? lifetime.MainWindow;
        }
        if (parent is null) return null;
        return await DeploymentExportDialog.ShowAsync(parent);
    }
}
