/*
 * Logs application lifecycle events and sends unhandled exceptions from the UI dispatcher and the
 * app domain to AppLogger.
 */
using System;
using System.Windows;

namespace SpeechTranslatorHUD
{
    public partial class App : System.Windows.Application
    {
        public App()
        {
            SpeechTranslatorHUD.Services.AppLogger.Info("App constructor called.");
            // Setting Handled keeps the application running after an exception on the UI thread
            // instead of shutting it down.
            DispatcherUnhandledException += (s, e) => { SpeechTranslatorHUD.Services.AppLogger.Error("[CRASH Dispatcher]", e.Exception); e.Handled = true; };
            // Exception text goes into the message, since ExceptionObject isn't typed as
            // Exception.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => { SpeechTranslatorHUD.Services.AppLogger.Error($"[CRASH Domain] {e.ExceptionObject}", null); };
            Exit += (s, e) => { SpeechTranslatorHUD.Services.AppLogger.Info($"App.Exit called with code: {e.ApplicationExitCode}"); };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            SpeechTranslatorHUD.Services.AppLogger.Info("App.OnStartup called.");
            base.OnStartup(e);
        }
    }
}
