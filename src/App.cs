/*
 * Lets only one copy of the app run at a time. A named mutex detects an already running instance.
 * A later launch signals a named auto-reset event and exits at once. The first instance waits on
 * that event on a thread-pool thread and marshals each signal to the UI thread, where it restores
 * the main window. Startup also installs handlers that append unhandled exceptions to a log file
 * under local application data. UI-thread exceptions also show a message box and are marked
 * handled. OnExit tears down the wait, the event and the mutex in that order.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace ValdaLix;

public partial class App : Application
{
    /// <summary>
    /// The Global prefix puts both names in the machine-wide kernel namespace, so launches in
    /// different user sessions see the same mutex and event.
    /// </summary>
    private const string MutexName = @"Global\ValdaLix_SingleInstance_Mutex";
    private const string EventName = @"Global\ValdaLix_Show_Event";

    private static Mutex? _instanceMutex;
    private static EventWaitHandle? _showEventWaitHandle;
    private static RegisteredWaitHandle? _registeredWait;
    /// <summary>
    /// Guards against stacking message boxes, since MessageBox.Show pumps messages and another
    /// dispatcher exception can arrive while the first box is open.
    /// </summary>
    private static bool _isShowingError = false;

    protected override void OnStartup(StartupEventArgs e)
    {
        bool createdNew;

        try
        {
            // With initiallyOwned true, the creating thread owns the mutex; createdNew is false
            // when another process already holds the name.
            _instanceMutex = new Mutex(true, MutexName, out createdNew);
        }
        catch
        {
            // Any failure to create or open the mutex is treated as another instance already
            // running, so this process quits.
            createdNew = false;
        }

        if (!createdNew)
        {
            // Signal the first instance to show itself
            try
            {
                // If the first instance has not yet created the event, TryOpenExisting returns
                // false and the signal is dropped; this instance still exits.
                if (EventWaitHandle.TryOpenExisting(EventName, out var showEvent))
                {
                    showEvent.Set();
                }
            }
            catch { }

            // Second instance exits immediately
            Shutdown();
            // Returning here skips base.OnStartup and the exception handler registration for the
            // exiting instance.
            return;
        }

        // This is the first instance - setup the named event listener
        try
        {
            // AutoReset means each Set wakes one wait and the event clears itself, so every later
            // launch produces exactly one restore.
            _showEventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
            // A timeout of -1 waits forever, and executeOnlyOnce false re-arms the wait after each
            // signal. The callback runs on a pool thread, hence the BeginInvoke to reach the
            // window.
            _registeredWait = ThreadPool.RegisterWaitForSingleObject(
                _showEventWaitHandle,
                delegate (object? state, bool timedOut)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // MainWindow is null or of another type until the main window exists; the
                        // pattern check then skips the restore.
                        if (Current.MainWindow is MainWindow mw)
                        {
                            mw.RestoreWindow();
                        }
                    }));
                },
                null,
                -1,
                false);
        }
        catch { }

        base.OnStartup(e);

        // Global Exception Handlers
        this.DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // The wait is unregistered before the event is disposed, so the callback never waits
            // on a disposed handle; all cleanup errors are swallowed.
            _registeredWait?.Unregister(null);
            _showEventWaitHandle?.Dispose();
            _instanceMutex?.ReleaseMutex();
            _instanceMutex?.Dispose();
        }
        catch { }

        base.OnExit(e);
    }

    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LogError("DispatcherUnhandledException", e.Exception);

        if (!_isShowingError)
        {
            _isShowingError = true;
            MessageBox.Show(
                $"An unexpected error occurred:\n\n{e.Exception.Message}\n\nDetails have been saved to the error log.",
                "ValdaLix Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            _isShowingError = false;
        }

        // Marking the exception handled keeps the application running after a UI-thread exception.
        e.Handled = true;
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // This handler cannot stop the process from terminating, only log. ExceptionObject may be
        // a non-Exception object, which is not logged.
        if (e.ExceptionObject is Exception ex)
        {
            LogError("UnhandledException", ex);
        }
    }

    private static void LogError(string context, Exception ex)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdaLix");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "error.log");
            // Each entry holds a UTC timestamp, the context tag and ex.ToString() with the stack
            // trace, followed by a blank line as separator.
            string entry = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}] [{context}] {ex}\n\n";
            File.AppendAllText(path, entry);
        }
        catch { }
    }
}
