using System;
using System.Linq;
using System.Threading;
using System.Windows;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Licensing.Trial;
using HangarControl.Services;
using HangarControl.Services.Backup;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TacPad;
using HangarControl.Services.Updates;
using HangarControl.Services.VR;
using ModernWpf;

namespace HangarControl
{
    /// <summary>
    /// The start: command-line jobs that need no window, then logging, the single-instance check,
    /// the start-up services and the licence and trial state, then MainWindow.
    /// </summary>
    public partial class App : Application
    {
        private const string MODULE_ID = "App";
        private const string SafetyBackupSwitch = "--undo-safety-backup";
        /// <summary>The trial period, as the licence agreement states it.</summary>
        public const int TrialDays = 5;

        /// <summary>The program's log sink; null until the start has created it.</summary>
        public static ILogService? Logger { get; private set; }

        public ILogService LogService { get; private set; } = null!;
        public LoggingSettings LoggingSettings { get; private set; } = new();
        public ReportOutbox ReportOutbox { get; private set; } = null!;

        private Mutex? _singleInstance;

        /// <summary>Device presence watching (App.Devices.cs).</summary>
        partial void StartDevices();
        partial void StopDevices();
        private int _shutdownLogged;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var args = e.Args ?? Array.Empty<string>();

            // Command-line jobs (the uninstaller's clean-up, the elevated VR layer step, the safety
            // copy a staged restore asks for) run without a window or a log, then the process ends.
            if (UninstallCleanup.TryRun(args) || HangarControl.Services.VR.VrLayerInstaller.SystemSetup(args))
            {
                Shutdown(0);
                return;
            }
            if (TryRunSafetyBackup(args, out int backupExit)) { Shutdown(backupExit); return; }
            // --script-*: hands a binding script to the running copy and ends with its answer.
            if (BindingScriptRemote.TryRunClient(args, out int scriptExit)) { Shutdown(scriptExit); return; }

            StartLogging();

            _singleInstance = new Mutex(false, "HangarControl.SingleInstance." + Environment.UserName);
            // A copy started by "restart" waits for the one that launched it to exit.
            if (!TryOwn(_singleInstance) && !HcBackupService.TryTakeOverFromRestart(args, _singleInstance))
            {
                Logger?.LogInfo(MODULE_ID, "APP-SECOND", "HangarControl is already running; this copy closes.");
                MessageBox.Show("HangarControl is already running.", "HangarControl", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(0);
                return;
            }

            // A restore staged by the last run replaces the data before anything reads it.
            HcBackupService.ApplyPendingRestore();
            LogService.NotifyStorageReady();
            LogMigration.RunInBackground(LogService, LoggingSettings);
            UiStallWatch.Start(Dispatcher);
            ApplyTheme(LoadSavedTheme());

            // The agreement comes before anything else the user sees; declining ends the program.
            if (!new EulaAcceptanceStore().HasAccepted() && new Views.Licensing.EulaAcceptanceDialog().ShowDialog() != true)
            {
                Logger?.LogInfo(MODULE_ID, "APP-EULA-DECLINED", "Licence agreement declined; closing.");
                Shutdown(0);
                return;
            }
            // The stored grant counts only as the licence server confirms it; the start waits for the
            // answer (off the UI thread, so the client's awaits can finish).
            ApplyLicenceState(System.Threading.Tasks.Task.Run(() => new TrialManager().VerifyWithServerAsync(TrialDays)).GetAwaiter().GetResult());

            if (HcBackupService.ConsumeRestoreOutcome() is { } restored)
                Views.CustomMessageBox.Show(null, HcBackupService.DescribeOutcome(restored), "Restore",
                    MessageBoxButton.OK, restored.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

            UpdateRollbackService.SaveSettingsCopyAfterUpdate();
            Preflight.Run();
            ProfileDataCache.Instance.Initialize();
            System.Threading.Tasks.Task.Run(() =>
            {
                DocumentationDeployService.DeployDocumentation();
                HangarControl.Services.SimConnect.CatalogCleanupService.RunCleanupIfNeeded();
                HangarControl.Helpers.SimMonitorExtractor.EnsureExtracted();
            });

            StartLicensedServices();

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            StartupUri = new Uri("/HangarControl;component/MainWindow.xaml", UriKind.Relative);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LogShutdown("application exit");
            try { UiStallWatch.Stop(); } catch { }
            StopDevices();
            BindingScriptRemote.StopServer();
            try { VrOverlayService.Instance.Dispose(); } catch { }
            try { TacPadBridge.Instance.Dispose(); } catch { }
            try { (LogService as IDisposable)?.Dispose(); } catch { }
            try { _singleInstance?.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }

        // ---- logging ------------------------------------------------------------------------

        private void StartLogging()
        {
            LoggingSettings = LoggingSettingsStore.Load();
            var log = new FileLogService(LoggingSettings, LoggingSettingsStore.Save);
            LogService = log;
            Logger = log;
            HcLog.Attach(log);
            ReportOutbox = new ReportOutbox(LoggingSettings);
            var faults = new UnhandledExceptionHandler(log);
            faults.Register();
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => faults.ReportUnobservedFault(e.Exception);
            log.LogInfo(MODULE_ID, "APP-START", $"HangarControl starting (args: {Environment.GetCommandLineArgs().Length - 1})");
        }

        /// <summary>Persists the shared logging settings and applies them to the running log.</summary>
        public void SaveLoggingSettings()
        {
            LoggingSettingsStore.Save(LoggingSettings);
            LogService?.ApplySettings(LoggingSettings);
        }

        /// <summary>One closing line per run, flushed so it reaches the file before the process ends.</summary>
        public static void LogShutdown(string reason)
        {
            var log = Logger;
            if (log == null || Current is not App app || Interlocked.Exchange(ref app._shutdownLogged, 1) == 1) return;
            log.LogInfo(MODULE_ID, "APP-SHUTDOWN", $"HangarControl shutting down: {reason}");
            try { log.FlushAllAsync(TimeSpan.FromSeconds(2)).Wait(TimeSpan.FromSeconds(3)); } catch { }
        }

        /// <summary>
        /// Without a running trial or a licence only the licensing page works: MainWindow and
        /// HomeView read RestrictedMode, and RequiresRegistration sends a new user to register.
        /// </summary>
        private void ApplyLicenceState(TrialManager.TrialState state)
        {
            Logger?.LogInfo(MODULE_ID, "APP-LICENCE", $"Licence state: {state.Kind}, days left {state.Days}");
            if (state.Kind is TrialStateKind.Active or TrialStateKind.Licensed) return;
            Properties["RestrictedMode"] = true;
            Properties["RestrictedReason"] = state.Kind == TrialStateKind.Expired ? "Trial expired" : "Registration required";
            if (state.Kind == TrialStateKind.NotStarted)
                Properties["RequiresRegistration"] = true;
        }

        private bool _licensedServicesStarted;

        /// <summary>
        /// What runs only while a trial or licence is in force. The start calls it, and so does a
        /// registration that lifts restricted mode, so the program works without a restart.
        /// </summary>
        public void StartLicensedServices()
        {
            if (Properties["RestrictedMode"] is true || _licensedServicesStarted) return;
            _licensedServicesStarted = true;
            StartDevices();
            ProcessPriorityService.Instance.Start();
            BindingScriptRemote.StartServer();
            TacPadBridge.Instance.Start();
            VrOverlayService.Instance.Start();
            CommunityFolderWatcher.Instance.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                BridgeInstaller.ProvisionOnFirstRun();
                BridgeInstaller.AutoUpdateInstalled();
            });
        }

        // ---- command line -------------------------------------------------------------------

        /// <summary>
        /// <c>--undo-safety-backup &lt;zip&gt;</c>: the safety copy of the current data that a staged
        /// restore asks for before it replaces it. Exit code 0 once the zip is written.
        /// </summary>
        private static bool TryRunSafetyBackup(string[] args, out int exitCode)
        {
            exitCode = 0;
            int i = Array.FindIndex(args, a => string.Equals(a, SafetyBackupSwitch, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            try
            {
                if (i + 1 >= args.Length) { exitCode = 2; return true; }
                HcBackupService.CreateBackup(args[i + 1]);
            }
            catch { exitCode = 1; }
            return true;
        }

        private static bool TryOwn(Mutex mutex)
        {
            try { return mutex.WaitOne(0); }
            catch (AbandonedMutexException) { return true; }
        }

        // ---- theme --------------------------------------------------------------------------

        public static ApplicationTheme CurrentTheme { get; private set; } = ApplicationTheme.Dark;

        public static event Action<ApplicationTheme>? ThemeChanged;

        private static ApplicationTheme LoadSavedTheme()
        {
            try
            {
                return string.Equals(SettingsCache.Instance.GetUiSettings().Theme, nameof(ApplicationTheme.Light), StringComparison.OrdinalIgnoreCase)
                    ? ApplicationTheme.Light : ApplicationTheme.Dark;
            }
            catch { return ApplicationTheme.Dark; }
        }

        /// <summary>Switches the palette and remembers the choice for the next start.</summary>
        public static void ApplyThemeAndPersist(ApplicationTheme theme)
        {
            ApplyTheme(theme);
            try
            {
                var ui = SettingsCache.Instance.GetUiSettings();
                ui.Theme = theme.ToString();
                SettingsCache.Instance.SaveUiSettings(ui);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(MODULE_ID, "APP-THEME-SAVE", $"Theme choice not saved: {ex.Message}");
            }
        }

        /// <summary>Replaces the palette dictionary; views using the App.* brushes dynamically follow.</summary>
        private static void ApplyTheme(ApplicationTheme theme)
        {
            CurrentTheme = theme;
            if (Current != null)
            {
                var merged = Current.Resources.MergedDictionaries;
                var palette = new ResourceDictionary
                {
                    Source = new Uri($"/HangarControl;component/Resources/Palette.{theme}.xaml", UriKind.Relative)
                };
                if (merged.Count > 0) merged[0] = palette; else merged.Add(palette);
            }
            HangarControl.Helpers.ThemePalette.OnThemeChanged(theme);
            ThemeChanged?.Invoke(theme);
        }
    }
}
