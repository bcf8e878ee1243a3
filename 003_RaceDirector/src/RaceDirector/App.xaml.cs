using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RaceDirector.Classes;

namespace RaceDirector
{
    /// <summary>
    /// The program's start: one RaceDirector at a time. A second start shows the running window and ends.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (EventWaitHandle.TryOpenExisting(RaceDirector.MainWindow.ShowWindowEventName, out var running))
            {
                running.Set();
                running.Dispose();
                Shutdown();
                return;
            }

            // The window's constructor runs the start-up: logging, settings, hardware detection, Start.StartAll.
            var window = new RaceDirector.MainWindow();
            ErrorReporter.Initialize();
            DispatcherUnhandledException += (_, args) => ErrorReporter.CaptureExceptionSync(args.Exception, "DispatcherUnhandledException");
            AppDomain.CurrentDomain.UnhandledException += (_, args) => ErrorReporter.CaptureExceptionSync(args.ExceptionObject as Exception, "UnhandledException");
            TaskScheduler.UnobservedTaskException += (_, args) => ErrorReporter.CaptureException(args.Exception, "UnobservedTaskException");
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ErrorReporter.Shutdown();
            base.OnExit(e);
        }
    }
}
