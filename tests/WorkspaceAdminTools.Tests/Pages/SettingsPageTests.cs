/*
 * Tests of the Settings page. They cover saving preferences to the settings file and the effect on
 * the shell, resetting defaults and clearing the log through a confirmed dialog, forgetting column
 * choices, verifying the command ledger, showing the saved Identity Map sheet, and checking for
 * updates. Tests that build a bare SettingsViewModel act on the paths it reports. Tests that need
 * the shell open a DemoDesk. The Identity Map test starts and resets demo mode itself and sets its
 * own organization context.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WorkspaceAdminTools.Services.Configuration;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.History;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Updates;
using WorkspaceAdminTools.Tests.Services;
using WorkspaceAdminTools.ViewModels.Pages;
using WorkspaceAdminTools.Views.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

[Collection("DemoModeRuntime")]
public sealed class SettingsPageTests
{
    [AvaloniaFact]
    public async Task Save_writes_the_chosen_preferences_to_the_settings_file()
    {
        // Automatic update checks are set off before saving, as in the other saving tests, so the
        // save does not switch them on; the reset test has to stop them by hand afterwards.
        var settings = new SettingsViewModel { CheckForUpdatesAutomatically = false, ShowResourceCalendars = false, LoggingLevel = "Detailed" };
        var saved = false;
        settings.SettingsSaved += (_, _) => saved = true;

        await settings.SaveCommand.ExecuteAsync(null);

        // The file is read back and parsed, so the asserts check what was written rather than the
        // view model's own properties.
        var stored = JsonSerializer.Deserialize<ApplicationSettings>(File.ReadAllText(settings.SettingsFilePath))!;
        // saved shows that the SettingsSaved event fired during the save.
        Assert.True(saved);
        Assert.False(stored.ShowResourceCalendars);
        Assert.Equal("Detailed", stored.LoggingLevel);
    }

    [AvaloniaFact]
    public async Task Saving_Show_Resource_Calendars_unticked_takes_Resource_Calendars_out_of_the_shell()
    {
        using var desk = await DemoDesk.OpenAsync();
        var hub = desk.Open<CalendarHubViewModel>(desk.Main.ShowCalendarCommand);
        var settings = desk.Main.Settings;
        settings.CheckForUpdatesAutomatically = false;
        settings.ShowResourceCalendars = false;

        // The save runs through the desk, so the shell sees the changed preference before the
        // asserts.
        await desk.RunAsync(settings.SaveCommand.ExecuteAsync(null));

        // Searching for the exact tool title would list it if it were still registered; the empty
        // result shows it is gone from search as well as from the hub and the Calendar submenu.
        desk.Main.ShellToolSearch = "Resource Calendars";
        Assert.DoesNotContain(hub.Tools, t => t.Title == "Resource Calendars");
        Assert.DoesNotContain(desk.Main.ShellPrimaryEntries.Single(e => e.Section == "Calendar").SubmenuEntries, t => t.Title == "Resource Calendars");
        Assert.Empty(desk.Main.ShellSearchResults);
    }

    [AvaloniaFact]
    public async Task Saving_Refresh_contacts_unticked_opens_Contacts_without_refreshing_them()
    {
        using var desk = await DemoDesk.OpenAsync();
        var settings = desk.Main.Settings;
        settings.CheckForUpdatesAutomatically = false;
        settings.RefreshContactsWhenOpened = false;

        await desk.RunAsync(settings.SaveCommand.ExecuteAsync(null));

        var contacts = desk.Open<ContactsViewModel>(desk.Main.ShowDirectorySyncContactsCommand);
        // The Contacts page opened after the save takes the unticked preference as
        // RefreshWhenOrganizationChanges.
        Assert.False(contacts.RefreshWhenOrganizationChanges);
    }

    [AvaloniaFact]
    public async Task Reset_restores_the_defaults_once_confirmed()
    {
        // Logging level and beta updates start away from their defaults, so the asserts can see
        // the reset take effect.
        var settings = new SettingsViewModel { CheckForUpdatesAutomatically = false, LoggingLevel = "Errors only", ReceiveBetaUpdates = true };
        try
        {
            await PageTestSupport.ConfirmAsync(() => settings.ResetDefaultsCommand.ExecuteAsync(null));
        }
        finally
        {
            // The restored defaults switch automatic update checks on; the test stops them again.
            GitHubUpdateService.Instance.Start(false, false, 12);
        }

        // After the reset, logging is "Standard" and beta updates are off.
        Assert.Equal("Standard", settings.LoggingLevel);
        Assert.False(settings.ReceiveBetaUpdates);
        Assert.Equal("Default settings restored.", settings.StatusText);
    }

    [AvaloniaFact]
    public void Resetting_columns_forgets_the_remembered_column_choices()
    {
        // A named grid with one column is enough for ColumnPreferenceService to hold a choice; the
        // assert before the reset confirms one was stored.
        var grid = new DataGrid { Name = "PagesTestGrid" };
        var column = new DataGridTextColumn { Header = "Email" };
        grid.Columns.Add(column);
        ColumnPreferenceService.Set(grid, column, false);
        Assert.True(ColumnPreferenceService.HasPreference(grid, column));

        // A new view model clears the preference, which shows the choices live in the static
        // service rather than in any page instance.
        new SettingsViewModel().ResetColumnPreferencesCommand.Execute(null);

        Assert.False(ColumnPreferenceService.HasPreference(grid, column));
    }

    [AvaloniaFact]
    public async Task Clearing_the_log_empties_the_application_log_once_confirmed()
    {
        // Writing an error first gives the log content; the NotEqual check stops the test from
        // passing on a log that was already empty.
        ApplicationLog.Configure("Standard");
        ApplicationLog.Error("Pages test entry");
        var settings = new SettingsViewModel();
        Assert.NotEqual("", File.ReadAllText(settings.ApplicationLogPath));

        await PageTestSupport.ConfirmAsync(() => settings.ClearApplicationLogCommand.ExecuteAsync(null));

        Assert.Equal("", File.ReadAllText(settings.ApplicationLogPath));
    }

    [AvaloniaFact]
    public async Task The_ledger_check_reports_the_verification_of_the_command_ledger()
    {
        var settings = new SettingsViewModel();

        await settings.VerifyAuditLedgerCommand.ExecuteAsync(null);

        // The expected message comes from verifying a new CommandAuditLedger directly, so the test
        // holds whatever state the ledger is in.
        Assert.Equal((await new CommandAuditLedger().VerifyAsync()).Message, settings.StatusText);
    }

    [AvaloniaFact]
    public async Task The_page_shows_the_Identity_Map_sheet_saved_for_the_active_organization()
    {
        DemoModeRuntime.Start("Owner", "demo.example");
        using var state = new AppState();
        try
        {
            // A random eight-character suffix keeps this organization's domain apart from those
            // saved by other runs.
            var organization = PageTestSupport.UseActiveOrganization("identity-" + Guid.NewGuid().ToString("N")[..8] + ".example");
            await WatIdentityMapService.Current.SaveGoogleSheetConfigurationAsync(organization.Id, new GoogleIdentitySheetConfiguration
            {
                OrganizationId = organization.Id, SharedDriveId = "drive-1", SharedDriveName = "IT Shared", SpreadsheetId = "sheet-1", SpreadsheetName = "WAT Identity Map"
            });
            // The view is shown in a window so its own loading runs and fills the status texts.
            var view = new SettingsView { DataContext = new SettingsViewModel() };
            new Window { Content = view }.Show();
            var status = view.FindControl<TextBlock>("IdentityMapStorageStatusText")!;
            // Polls up to 100 times at 10 ms while the status still reads "Not connected", pumping
            // the dispatcher so the view's load can replace it.
            for (var attempt = 0; attempt < 100 && status.Text == "Not connected"; attempt++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(10);
            }

            // The storage status joins "Google Shared Drive —" with the saved drive name.
            Assert.Equal("Google Shared Drive — IT Shared", status.Text);
            Assert.Equal("WAT Identity Map", view.FindControl<TextBlock>("IdentityMapSpreadsheetText")!.Text);
        }
        finally
        {
            // Demo mode is reset in finally because this test started it itself.
            DemoModeRuntime.Reset();
        }
    }

    [AvaloniaFact]
    public async Task The_update_check_reports_its_outcome_and_frees_the_button()
    {
        var settings = new SettingsViewModel();

        await settings.CheckForUpdatesCommand.ExecuteAsync(null);

        // After the check, the busy flag is clear and the status no longer reads "Checking",
        // whichever way the check ended.
        Assert.False(settings.IsCheckingForUpdates);
        Assert.DoesNotContain("Checking", settings.UpdateStatus);
    }
}
