/*
 * Starts the desktop UI once the framework is ready. It kicks off background services, then reads
 * the stored setup state to choose the first window, or hands window flow to the demo coordinator
 * when the demo gate is active. Scroll-hint and combo-popup helpers are attached to the main
 * window at once and to every open window on a recurring timer. Local storage permissions are
 * tightened only after setup has completed. BringMainWindowToForeground marshals all of its work
 * onto the UI dispatcher, and on macOS it also activates the app through the Objective-C runtime
 * before Avalonia's own activation.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Data.Core.Plugins;
using WorkspaceAdminTools.Services.Admin;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Logging;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Controls;
using WorkspaceAdminTools.Services.Security;
using WorkspaceAdminTools.Services.Setup;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using WorkspaceAdminTools.ViewModels;
using WorkspaceAdminTools.Views;
using WorkspaceAdminTools.Views.Setup;

namespace WorkspaceAdminTools;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Callable from any thread, because all work is posted to the UI dispatcher at Send priority,
    /// ahead of normally queued work; it does nothing when there is no classic desktop lifetime or
    /// no main window.
    /// </summary>
    public static void BringMainWindowToForeground()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (window is null)
            {
                return;
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Show();

            if (OperatingSystem.IsMacOS())
            {
                MacApplicationActivation.Activate();
            }

            window.Activate();
            window.Focus();

            // Setting Topmost briefly lifts the window above other apps. The original value is put
            // back by a later Background-priority post, so a window that was not topmost doesn't
            // stay pinned once activation has run.
            var wasTopmost = window.Topmost;
            window.Topmost = true;
            Dispatcher.UIThread.Post(() => window.Topmost = wasTopmost, DispatcherPriority.Background);
        }, DispatcherPriority.Send);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // MarkStartupHealthy runs exactly once, one minute after startup, on the UI thread.
            DispatcherTimer.RunOnce(
                GmailArchiveMacWatchdog.MarkStartupHealthy,
                TimeSpan.FromMinutes(1));

            // Create the archive-job manager at startup.
            _ = GmailArchiveJobManager.Instance;

            GmailArchiveAccessTestService.Instance.StartCleanup();

            // Fire-and-forget: the method catches and logs its own exceptions, so the discarded
            // task does not fault unobserved.
            _ = InitializeOrganizationProfilesAsync();

            // Setup state is read once here and drives both the first window shown and whether
            // storage permissions are tightened at the end.
            var setupStateService = new SetupStateService(null);
            var isSetupComplete = setupStateService.IsSetupComplete();

            if (DemoIsolationGate.IsActive)
            {
                // The standalone Demo runs its own window flow (setup, simulated sign-in, main
                // window). Its shutdown mode is explicit, so the Demo ends when its last window
                // closes.
                DemoExperienceCoordinator.Start(desktop);
                // The class handler fires for every Window that closes. Posting the count check
                // lets the close finish first, so shutdown happens only when no window remains.
                Window.WindowClosedEvent.AddClassHandler<Window>((_, _) =>
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (desktop.Windows.Count == 0)
                        {
                            desktop.Shutdown();
                        }
                    }));
            }
            else
            {
                // A completed setup opens MainWindow with a fresh MainViewModel; otherwise
                // WelcomeLauncherWindow becomes the main window.
                desktop.MainWindow = isSetupComplete
                    ? new MainWindow
                    {
                        DataContext = new MainViewModel()
                    }
                    : new WelcomeLauncherWindow();
            }

            // In demo mode MainWindow is whatever the coordinator assigned, possibly nothing,
            // hence the null check.
            var mainWindow = desktop.MainWindow;
            if (mainWindow is not null)
            {
                UniversalScrollHints.AttachTo(mainWindow);
                ComboBoxPopupStabilizer.AttachTo(mainWindow);

                // Activate and focus the window once it has opened.
                mainWindow.Opened += (_, _) =>
                    Dispatcher.UIThread.Post(() =>
                    {
                        mainWindow.Activate();
                        mainWindow.Focus();
                    }, DispatcherPriority.Background);
            }

            // Windows opened later, such as dialogs or demo windows, never pass through the block
            // above. This timer therefore repeats the attach calls for every open window every 5
            // seconds, for the life of the app.
            var scrollHintTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            scrollHintTimer.Tick += (_, _) =>
            {
                foreach (var window in desktop.Windows)
                {
                    UniversalScrollHints.AttachTo(window);
                    ComboBoxPopupStabilizer.AttachTo(window);
                }
            };
            scrollHintTimer.Start();

            if (isSetupComplete)
            {
                LocalStoragePermissions.HardenKnownApplicationData();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Failures go to stderr with sensitive data redacted instead of propagating, since the caller
    /// discards the task.
    /// </summary>
    private static async Task InitializeOrganizationProfilesAsync()
    {
        try
        {
            var service = new OrganizationProfileService();
            await service.LoadAsync();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Unable to initialize organization profiles:");
            Console.Error.WriteLine(SensitiveDataSanitizer.Redact(ex.ToString()));
        }
    }

    /// <summary>
    /// Reaches NSApplication through the Objective-C runtime. objc_msgSend is imported twice so
    /// each call shape, one returning a pointer and one taking a bool, gets a matching signature.
    /// </summary>
    private static class MacApplicationActivation
    {
        private const string ObjCLibrary = "/usr/lib/libobjc.A.dylib";

        [System.Runtime.InteropServices.DllImport(ObjCLibrary, EntryPoint = "objc_getClass")]
        private static extern IntPtr objc_getClass(string name);

        [System.Runtime.InteropServices.DllImport(ObjCLibrary, EntryPoint = "sel_registerName")]
        private static extern IntPtr sel_registerName(string name);

        [System.Runtime.InteropServices.DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern IntPtr SendIntPtr(IntPtr receiver, IntPtr selector);

        [System.Runtime.InteropServices.DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
        private static extern void SendBool(IntPtr receiver, IntPtr selector, bool value);

        /// <summary>
        /// Looks up the NSApplication class, gets sharedApplication, then sends
        /// activateIgnoringOtherApps: with true. A zero handle at either lookup ends the call
        /// early, and any exception, for example the library failing to load, is swallowed.
        /// </summary>
        public static void Activate()
        {
            try
            {
                var application = objc_getClass("NSApplication");
                if (application == IntPtr.Zero)
                {
                    return;
                }

                var shared = SendIntPtr(application, sel_registerName("sharedApplication"));
                if (shared == IntPtr.Zero)
                {
                    return;
                }

                SendBool(shared, sel_registerName("activateIgnoringOtherApps:"), true);
            }
            catch
            {
                // Avalonia focus activation remains the fallback if the AppKit call is unavailable.
            }
        }
    }
}
