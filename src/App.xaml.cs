/*
 * Enforces a single running instance, then creates the main window and starts the app's services.
 * On launch it takes a named per-session mutex. A later instance instead signals a named
 * auto-reset event and exits, and the first instance's background thread turns each signal into a
 * ShowFromAnotherInstance call on the window's dispatcher. Static members expose the window and
 * one shared HidProtocolService. Process exit, AppDomain crashes and XAML errors all try
 * Hid.SendDiskCloseBlocking, and XAML and launch failures are also written to log files in the app
 * directory.
 */
using Microsoft.UI.Xaml;
using MELLEBEX.Services;

namespace MELLEBEX;

public partial class App : Application
{
    private MainWindow? _mainWindow;
    private static MainWindow? _mainWindowRef;
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _showEvent;

    private const string SingleInstanceName = "Local\\MELLEBEX_DDockCompanion_SingleInstance";
    private const string ShowEventName = "Local\\MELLEBEX_DDockCompanion_ShowWindow";

    public static Window? MainWindow { get; private set; }

    /// <summary>
    /// Reports true while no main window has been created yet.
    /// </summary>
    public static bool IsMainWindowVisible => _mainWindowRef?.IsWindowVisible ?? true;

    public static HidProtocolService Hid { get; } = new HidProtocolService();

    public App()
    {
        InitializeComponent();
        UnhandledException += App_UnhandledException;
        // Hooked for both normal exit and AppDomain-level crashes so the disk close is attempted
        // either way.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => TrySendDiskCloseOnExit();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => TrySendDiskCloseOnExit();
    }

    /// <summary>
    /// Takes the named mutex; when another instance already holds it, that
    /// instance is asked to show its window and false is returned.
    /// </summary>
    private static bool AcquireSingleInstance()
    {
        try
        {
            // Every instance creates the same named event; in a later instance this opens the
            // existing one, which Set then signals.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            _singleInstanceMutex = new Mutex(false, SingleInstanceName);

            bool owned;
            try
            {
                // Waits at most five seconds for an earlier instance to release the mutex.
                owned = _singleInstanceMutex.WaitOne(5000);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread, so this instance
                // carries on as the primary one.
                owned = true;
            }

            if (owned)
                return true;

            _showEvent.Set();
            return false;
        }
        catch
        {
            // If the named objects cannot be created, the app runs rather than exiting.
            return true;
        }
    }

    private void ListenForShowRequests()
    {
        var showEvent = _showEvent;
        if (showEvent == null)
            return;

        var listener = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    showEvent.WaitOne();
                }
                catch
                {
                    // A failed wait ends the loop instead of retrying forever.
                    break;
                }

                // Window calls must run on its UI thread, so the request is queued on its
                // dispatcher.
                _mainWindow?.DispatcherQueue.TryEnqueue(() => _mainWindow?.ShowFromAnotherInstance());
            }
        })
        {
            // A background thread, so the blocked waiter does not keep the process alive.
            IsBackground = true
        };
        listener.Start();
    }

    private static void TrySendDiskCloseOnExit()
    {
        try
        {
            Hid?.SendDiskCloseBlocking(500);
        }
        catch
        {
        }
    }

    private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        string logPath = Path.Combine(AppContext.BaseDirectory, "xaml_error.log");
        File.WriteAllText(logPath, e.Message + Environment.NewLine + e.Exception?.ToString());
        TrySendDiskCloseOnExit();
        // Leaving Handled false lets the exception still end the app after logging.
        e.Handled = false;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (!AcquireSingleInstance())
        {
            Environment.Exit(0);
            return;
        }

        try
        {
            LanguageService.Instance.ApplyStartupLanguage();
            _mainWindow = new MainWindow();
            MainWindow = _mainWindow;
            _mainWindowRef = _mainWindow;
            AppUpdateManager.Instance.DispatcherQueue = _mainWindow.DispatcherQueue;
            ForceUpdateManager.Instance.Start();
            _mainWindow.Activate();
            // Started only after _mainWindow is set, so signals always find a window to show.
            ListenForShowRequests();
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launch_error.log"), ex.ToString());
            throw;
        }
    }
}
