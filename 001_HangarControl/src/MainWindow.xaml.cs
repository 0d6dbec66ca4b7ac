using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using HangarControl.Services.SimConnect;
using System.Collections.Generic;
using HangarControl.Services;
using HangarControl.Services.Input;
using HangarControl.Services.Keyboard;
using HangarControl.Views;
using HangarControl.Views.WinWing;
using HangarControl.Services.WinWing;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Licensing.Trial;
using Button = System.Windows.Controls.Button;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using System.Linq;
using System.Windows.Threading;

namespace HangarControl;

public partial class MainWindow : Window
{
    // DWM API constants and imports for Windows 11 immersive dark mode
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    // Window border color DWM attribute (Windows 11 22H2+).
    private const int DWMWA_BORDER_COLOR = 34;

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The Control modifier is read from RemotePointer.Modifiers, not from the keyboard.
        // Ctrl+L, Ctrl+M and Ctrl+D are marked handled in this preview pass, so the hosted views
        // never receive them. Every other key falls through to the base handler.
        if ((HangarControl.Services.Remote.RemotePointer.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            if (e.Key == Key.L)
            {
                NavigateTo(new SettingsView()); // now the licensing page
                e.Handled = true;
                return;
            }
            if (e.Key == Key.M)
            {
                new HangarControl.Views.Midi.MidiLearnWindow
                {
                    Owner = this
                }.ShowDialog();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.D)
            {
                OpenStreamDeckConfiguration();
                e.Handled = true;
                return;
            }
        }
        base.OnPreviewKeyDown(e);
    }

    private void OpenStreamDeckConfiguration()
    {
        // Stream Deck is now configured through the Elgato Stream Deck software.
        MessageBox.Show(
            "Stream Deck is now configured through the Elgato Stream Deck software.\n\n" +
            "Use the HangarControl plugin in Elgato's app.",
            "Stream Deck Configuration",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Back-navigation history of previously shown views. NavigateTo caps it at 10 entries, and a
    /// theme change clears it so stale-coloured pages are rebuilt.
    /// </summary>
    private readonly Stack<UserControl> _nav = new();
    private DispatcherTimer? _trialUpdateTimer;
    
    private Guid _lastKnownActiveProfileId = Guid.Empty;

    // System tray support
    private NotifyIcon? _trayIcon;
    /// <summary>
    /// The three tray flags come from UI settings in the constructor and are re-read by
    /// RefreshTraySettings. _isExiting is set only by the tray Exit command and makes OnClosing
    /// skip the close-to-tray interception.
    /// </summary>
    private bool _minimizeToTray = true;
    private bool _isExiting = false;
    private bool _closeToTray = false;

    // Window placement persistence
    private bool _restoredPlacement = false;
    /// <summary>
    /// True only when the force_software_rendering flag file existed at startup. It arms the timer
    /// that deletes that flag.
    /// </summary>
    private bool _usingSoftwareRendering = false;
    /// <summary>
    /// A new token source is created for each auto-start. Auto-start, OnClosed and
    /// EnterRestrictedModeLive cancel it, and the background start checks it only between runtime
    /// starts.
    /// </summary>
    private CancellationTokenSource? _autoStartCts;
    /// <summary>
    /// The last SimConnect aircraft title that was acted on. Identity events repeating the same
    /// title are ignored.
    /// </summary>
    private string _lastAutoSwitchTitle = "";
    /// <summary>
    /// Set only after all three aircraft handlers are attached, so a repeat call cannot attach them
    /// twice. It stays false when auto-switch is disabled, so a later call checks the setting
    /// again.
    /// </summary>
    private bool _aircraftAutoSwitchHooked = false;
    private DispatcherTimer? _noticeTimer;

    // theme
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
    /// <summary>
    /// Attribute 20 is tried first. ApplyCaptionTheme falls back to 19 when the call returns a
    /// nonzero HRESULT.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>
    /// Construction order matters. The render mode is chosen before InitializeComponent, settings
    /// are read before the tray icon is created, and service start is deferred to Loaded.
    /// </summary>
    public MainWindow()
    {
        try
        {
            // The existence of this file alone forces software rendering. It is set before
            // InitializeComponent so the first render of the window already uses it. Any I/O
            // failure here is swallowed and startup continues in hardware mode.
            var flagPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HangarControl", "force_software_rendering");
            if (File.Exists(flagPath))
            {
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                _usingSoftwareRendering = true;
                HangarControl.App.Logger?.LogWarning("MainWindow", "MW-SWRENDER",
                    "Software rendering enabled due to previous render thread failure");
            }
        }
        catch { }
        InitializeComponent();
        Loaded += MainWindow_CheckRegistration;
        // Settings are read once here. The captured ui object is also used later by the Loaded
        // handler, so StartMinimized and StartWithWindows reflect the values at construction time.
        var store = new SettingsStore();
        var ui = store.LoadUiSettings();
        Topmost = ui.AlwaysOnTop;
        _minimizeToTray = ui.MinimizeToTray;
        _closeToTray = ui.CloseToTray;

        // Initialize system tray icon
        InitializeTrayIcon();

        // Set window title with version number
        SetWindowTitle();

        // Initialize Trial Status Banner
        UpdateTrialStatusDisplay();

        // Set up timer to update trial status every 5 minutes
        _trialUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(5)
        };
        _trialUpdateTimer.Tick += (s, e) =>
        {
            // A trial that runs out during the session restricts the app at once.
            if (new TrialManager().GetState(5).Kind == TrialStateKind.Expired
                && System.Windows.Application.Current.Properties["RestrictedMode"] is not true)
                EnterRestrictedModeLive("Trial expired");
            UpdateTrialStatusDisplay();
        };
        // The banner is also updated immediately in the constructor. This timer only keeps the
        // countdown text fresh, so a shown value can be up to 5 minutes old.
        _trialUpdateTimer.Start();

        if (_usingSoftwareRendering)
        {
            // One-shot timer: it stops itself on the first tick. After 2 minutes in software mode
            // the flag file is deleted, so the next launch tries hardware rendering again. The
            // current session stays in software mode.
            var renderRecoveryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(2)
            };
            renderRecoveryTimer.Tick += (s, e) =>
            {
                renderRecoveryTimer.Stop();
                try
                {
                    var flagPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "HangarControl", "force_software_rendering");
                    if (File.Exists(flagPath))
                    {
                        File.Delete(flagPath);
                        HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-SWRENDER-CLR",
                            "Software rendering flag cleared — next launch will try hardware rendering");
                    }
                }
                catch { }
            };
            renderRecoveryTimer.Start();
        }

        // Register double-click handlers on device list items
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ListBoxItem),
            System.Windows.Controls.Control.PreviewMouseDoubleClickEvent,
            new MouseButtonEventHandler(OnDeviceDoubleClick_OpenWinWing), handledEventsToo: true);
        // Also catch ListView and TreeView double-clicks
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ListBoxItem),
            System.Windows.Controls.Control.PreviewMouseDoubleClickEvent,
            new MouseButtonEventHandler(OnDeviceDoubleClick_OpenWinWing), handledEventsToo: true);
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ListViewItem),
            System.Windows.Controls.Control.PreviewMouseDoubleClickEvent,
            new MouseButtonEventHandler(OnDeviceDoubleClick_OpenWinWing), handledEventsToo: true);
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TreeViewItem),
            System.Windows.Controls.Control.PreviewMouseDoubleClickEvent,
            new MouseButtonEventHandler(OnDeviceDoubleClick_OpenWinWing), handledEventsToo: true);
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ContentPresenter),
            System.Windows.Controls.Control.PreviewMouseDoubleClickEvent,
            new MouseButtonEventHandler(OnDeviceDoubleClick_OpenWinWing), handledEventsToo: true);
        // Non-preview fallback
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ListBoxItem),
            System.Windows.Controls.Control.MouseDoubleClickEvent,
            new MouseButtonEventHandler(OnDeviceDoubleClick_OpenWinWing), handledEventsToo: true);
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ListViewItem),
            System.Windows.Controls.Control.MouseDoubleClickEvent,
            new MouseButtonEventHandler(OnDeviceDoubleClick_OpenWinWing), handledEventsToo: true);
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TreeViewItem),
            System.Windows.Controls.Control.MouseDoubleClickEvent,
            new MouseButtonEventHandler(OnDeviceDoubleClick_OpenWinWing), handledEventsToo: true);
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ContentPresenter),
            System.Windows.Controls.Control.MouseDoubleClickEvent,
            new MouseButtonEventHandler(OnDeviceDoubleClick_OpenWinWing), handledEventsToo: true);
        
        // Service auto-start is now handled in Loaded event to ensure UI is ready first
        
        // Load persisted active profile and set simulator type
        try
        {
            // Sets the simulator type before any view is built. A missing profile or an empty Id
            // leaves it untouched, and store errors are ignored.
            var profileStore = new ProfileStore();
            var activeProfile = profileStore.GetActiveProfile();
            if (activeProfile != null && activeProfile.Id != Guid.Empty)
            {
                ServiceGate.UpdateSimulatorType(activeProfile.Id);
            }
        }
        catch { }
        
        // Initialize navigation content after window is loaded
        ContentHost.Content = new HomeView();
        
        // Defer service auto-start to Loaded event so UI is responsive immediately
        Loaded += (_, __) =>
        {
            // Only when no saved placement was applied in OnSourceInitialized. The first-run
            // window is enlarged by 20%, e.g. an actual 1100 × 720 becomes 1320 × 864.
            if (!_restoredPlacement && this.ActualWidth > 0 && this.ActualHeight > 0)
            {
                this.Width = this.ActualWidth * 1.2;
                this.Height = this.ActualHeight * 1.2;
            }
            // Minimising here triggers OnStateChanged. With MinimizeToTray on, that hides the
            // window straight to the tray.
            if (ui.StartMinimized)
            {
                WindowState = WindowState.Minimized;
            }
            TryAutoStartService();

            // Self-heal the autostart entry off the UI thread.
            if (ui.StartWithWindows)
            {
                // Runs on the thread pool so the autostart check does not delay the first frame.
                System.Threading.Tasks.Task.Run(() => DCSExportManager.Services.StartupTaskService.SelfHeal());
            }

            // Then do the heavier checks once the application is idle.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                // ApplicationIdle priority lets these checks run only after the initial layout and
                // the auto-start dispatch have finished.
                HangarControl.Services.StreamDeck.StreamDeckPluginVersionChecker.NotifyIfOutdated();
                HangarControl.Services.DCS.DcsPluginDeploymentService.CheckAndAutoUpdate();
                HangarControl.Services.DCS.DcsPluginDeploymentService.CheckSimAppProConflict();
            });
        };
    }

    /// <summary>
    /// Auto-starts the control service on app launch if configured.
    /// </summary>
    private void TryAutoStartService()
    {
        try
        {
            // Called before the auto-start checks, so it runs even when auto-start is disabled or
            // skipped.
            LogitechFipRuntime.Instance.FollowServices();

            // Settings are reloaded rather than taken from the constructor, so a later call sees
            // the current AutoStartService value.
            var store = new SettingsStore();
            var ui = store.LoadUiSettings();
            
            // Check if auto-start is enabled in settings
            if (!ui.AutoStartService)
            {
                HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-AUTOSTART-001", "Auto-start service disabled, skipping");
                return;
            }
            
            // Check if already running (shouldn't be, but be safe)
            if (GlobalInputRuntime.Instance.IsRunning)
            {
                HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-AUTOSTART-002", "Service already running, skipping auto-start");
                return;
            }
            
            // Check restricted mode
            if (System.Windows.Application.Current.Properties.Contains("RestrictedMode") &&
                System.Windows.Application.Current.Properties["RestrictedMode"] is bool restricted && restricted)
            {
                HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-AUTOSTART-003", "App in restricted mode, skipping auto-start");
                return;
            }
            
            HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-AUTOSTART-004", "Auto-starting control service");

            // Get active profile for auto-start
            var profileStore = new ProfileStore();
            var activeProfile = profileStore.GetActiveProfile();
            if (activeProfile == null || activeProfile.Id == Guid.Empty)
            {
                HangarControl.App.Logger?.LogWarning("MainWindow", "MW-AUTOSTART-004a", "No active profile found, cannot auto-start");
                return;
            }

            // The profile Id is captured once here. The background task and every runtime start
            // use this value, never the current UI selection.
            var capturedProfileId = activeProfile.Id;
            HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-AUTOSTART-004b", $"Auto-starting with profile: {activeProfile.Name} ({capturedProfileId})");

            // Update ServiceGate with profile's simulator type
            ServiceGate.UpdateSimulatorType(capturedProfileId);

            // Warm up the SimConnect connection when it is enabled for this profile.
            if (ServiceGate.IsSimConnectEnabled)
            {
                // Runs on the calling thread, before the background start is queued.
                SimConnectService.WarmUp();
            }

            // Start GlobalInputRuntime and all runtime services in background so UI stays responsive
            _autoStartCts?.Cancel();
            // Any previous auto-start is cancelled first. Cancellation is observed only at the
            // IsCancellationRequested checks between runtime starts, so a runtime already starting
            // finishes its own start.
            _autoStartCts = new CancellationTokenSource();
            var startCt = _autoStartCts.Token;
            Task.Run(() =>
            {
                try
                {
                    // Explicit pin: a background start must never re-read the
                    // UI selection, which may have switched mid-start.
                    GlobalInputRuntime.Instance.SetActiveProfile(capturedProfileId);
                    // Any exception not caught locally below ends the whole sequence: the
                    // remaining runtimes stay stopped and MW-AUTOSTART-BG-ERROR is logged. Only
                    // the DCS, MCDU and touch-panel starts have their own catch.
                    GlobalInputRuntime.Instance.Start();
                    if (startCt.IsCancellationRequested) return;

                    // Auto-start DCS bridge service
                    if (ServiceGate.IsDcsConfigured)
                    {
                        try
                        {
                            HangarControl.Services.DCS.DcsControlService.Instance.Start(34380);
                        }
                        catch (Exception ex)
                        {
                            HangarControl.App.Logger?.LogWarning("MainWindow", "MW-AUTOSTART-DCS", $"DCS auto-start failed: {ex.Message}");
                        }
                    }
                    if (startCt.IsCancellationRequested) return;

                    // Start MIDI runtime
                    HangarControl.Services.Midi.MidiRuntime.Instance.StartForProfile(capturedProfileId);
                    if (startCt.IsCancellationRequested) return;

                    // Start Knobster runtime
                    HangarControl.Services.Knobster.KnobsterRuntime.Instance.StartForProfile(capturedProfileId);
                    if (startCt.IsCancellationRequested) return;

                    // Start Logitech panels runtimes
                    LogitechRadioPanelRuntime.Instance.StartForProfile(capturedProfileId);
                    LogitechMultiPanelRuntime.Instance.StartForProfile(capturedProfileId);
                    LogitechSwitchPanelRuntime.Instance.StartForProfile(capturedProfileId);
                    LogitechFipRuntime.Instance.StartForProfile(capturedProfileId);
                    if (startCt.IsCancellationRequested) return;

                    // Start Keyboard runtime
                    KeyboardRuntime.Instance.StartForProfile(capturedProfileId);
                    if (startCt.IsCancellationRequested) return;

                    // Start Dedicated Encoders runtime
                    HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.StartForProfile(capturedProfileId);
                    if (startCt.IsCancellationRequested) return;

                    // Start WinWing runtime
                    HangarControl.Services.WinWing.WinWingRuntime.Instance.StartForProfile(capturedProfileId);
                    if (startCt.IsCancellationRequested) return;

                    // Start WinWing MCDU bridge runtime. A bridge startup failure
                    // must not skip the remaining device runtimes.
                    try
                    {
                        HangarControl.Services.WinWing.WinWingMcduRuntime.Instance.StartForProfile(capturedProfileId);
                    }
                    catch (Exception ex)
                    {
                        HangarControl.App.Logger?.LogWarning("MainWindow", "MW-MCDU-E001", $"MCDU start failed: {ex.Message}");
                    }
                    if (startCt.IsCancellationRequested) return;

                    // Start Honeycomb Bravo runtime
                    HangarControl.Services.HoneycombBravo.BravoRuntime.Instance.StartForProfile(capturedProfileId);
                    if (startCt.IsCancellationRequested) return;

                    // Start Wing-X FLEX runtimes
                    HangarControl.Services.WingFlex.WingFlexFcuCubeRuntime.Instance.StartForProfile(capturedProfileId);
                    if (startCt.IsCancellationRequested) return;
                    HangarControl.Services.WingFlex.WingFlexRmpRuntime.Instance.StartForProfile(capturedProfileId);
                    HangarControl.Services.WingFlex.WingFlexDap500Runtime.Instance.StartForProfile(capturedProfileId);
                    if (startCt.IsCancellationRequested) return;

                    // Touch Panel ICP runtime. A hardware/driver start failure
                    // must not skip the remaining device runtimes.
                    try
                    {
                        HangarControl.Services.TouchPanel.TouchPanelRuntime.Instance.StartForProfile(capturedProfileId);
                    }
                    catch (Exception ex)
                    {
                        HangarControl.App.Logger?.LogWarning("MainWindow", "MW-AUTOSTART-TP", $"TouchPanel auto-start failed: {ex.Message}");
                    }

                    // Also reached when the DCS, MCDU or touch-panel start failed, because those
                    // failures are caught and logged above.
                    HangarControl.App.Logger?.LogInfo("MainWindow", "MW-AUTOSTART-005", "All services auto-started successfully");
                }
                catch (Exception ex)
                {
                    HangarControl.App.Logger?.LogError("MainWindow", "MW-AUTOSTART-BG-ERROR", $"Background auto-start failed: {ex.Message}");
                }
            });
            
            // Setup aircraft auto-switch now (after profile is set)
            SetupAircraftAutoSwitch();
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogWarning("MainWindow", "MW-AUTOSTART-ERROR", $"Failed to auto-start service: {ex.Message}");
        }
    }

    /// <summary>
    /// Sets up aircraft detection and profile auto-switching.
    /// </summary>
    private void SetupAircraftAutoSwitch()
    {
        // One-time hook-up. The AircraftBindingService created here is shared by all three
        // handlers for the rest of the window's life.
        if (_aircraftAutoSwitchHooked) return;
        try
        {
            var profileStore = new ProfileStore();
            var settingsStore = new SettingsStore();
            var aircraftBindingSvc = new HangarControl.Services.ControlBindings.AircraftBindingService(settingsStore, profileStore, SimConnectService.Instance);
            
            if (!aircraftBindingSvc.AutoSwitchProfiles)
            {
                HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-AUTOSWITCH-001", "Aircraft auto-switch disabled in settings");
                return;
            }
            
            // Hook into aircraft identity received event
            SimConnectService.Instance.AircraftIdentityReceived += (_, id) =>
            {
                try
                {
                    // Aircraft changes are ignored while the input runtime is stopped, e.g. before
                    // auto-start completes or in restricted mode.
                    if (!GlobalInputRuntime.Instance.IsRunning) return;
                    
                    var newTitle = id.Title ?? "";
                    if (string.IsNullOrWhiteSpace(newTitle)) return;
                    // The title is recorded before resolving. The same aircraft is therefore not
                    // resolved again even when no binding matched the first time. A null title
                    // counts as empty and is skipped.
                    if (string.Equals(newTitle, _lastAutoSwitchTitle, StringComparison.Ordinal)) return;
                    _lastAutoSwitchTitle = newTitle;
                    
                    // Try to resolve profile based on aircraft identity
                    if (aircraftBindingSvc.TryResolveProfile(id, out var resolvedProfileId) && resolvedProfileId != Guid.Empty)
                    {
                        HangarControl.App.Logger?.LogInfo("MainWindow", "MW-AUTOSWITCH-002", 
                            $"Aircraft '{id.Title}' detected, switching to bound profile {resolvedProfileId}");

                        // The runtimes are switched first, then the profile is stored as active.
                        // The DCS and X-Plane handlers below do the same without the title
                        // de-duplication.
                        ProfileSwitchService.SwitchAll(resolvedProfileId, null, true);
                        profileStore.ActivateProfile(resolvedProfileId);
                    }
                }
                catch (Exception ex)
                {
                    HangarControl.App.Logger?.LogWarning("MainWindow", "MW-AUTOSWITCH-ERROR", $"Aircraft auto-switch failed: {ex.Message}");
                }
            };

            // DCS: switch profile when the player changes airframes
            HangarControl.Services.DCS.DcsControlService.Instance.AircraftChanged += (_, dcsAircraftId) =>
            {
                try
                {
                    if (!GlobalInputRuntime.Instance.IsRunning) return;
                    if (string.IsNullOrEmpty(dcsAircraftId)) return;

                    // Falls back to the raw DCS aircraft id when the library has no entry, so
                    // Title is never empty here.
                    var dcsName = HangarControl.Services.DCS.AircraftLibrary.AircraftLibraryService.Instance
                        .GetAircraft(dcsAircraftId)?.DisplayName ?? dcsAircraftId;
                    // DCS airframes are mapped onto the SimConnect identity shape, with AtcType
                    // and Category set to "DCS". This lets the same binding rules match them.
                    var id = new SimConnectService.AircraftIdentity
                    {
                        Title = dcsName, AtcType = "DCS",
                        AtcModel = dcsAircraftId, Category = "DCS", LiveryName = ""
                    };
                    if (aircraftBindingSvc.TryResolveProfile(id, out var resolved) && resolved != Guid.Empty)
                    {
                        HangarControl.App.Logger?.LogInfo("MainWindow", "MW-AUTOSWITCH-DCS",
                            $"DCS aircraft '{dcsName}' detected, switching to bound profile {resolved}");
                        ProfileSwitchService.SwitchAll(resolved, null, true);
                        profileStore.ActivateProfile(resolved);
                    }
                }
                catch (Exception ex)
                {
                    HangarControl.App.Logger?.LogWarning("MainWindow", "MW-AUTOSWITCH-DCS-ERROR", $"DCS aircraft auto-switch failed: {ex.Message}");
                }
            };
            
            // Hook into X-Plane aircraft identity received event
            HangarControl.Services.XPlane.XPlaneService.Instance.AircraftIdentityReceived += (_, xpId) =>
            {
                try
                {
                    if (!GlobalInputRuntime.Instance.IsRunning) return;
                    
                    // Convert X-Plane identity to SimConnect identity for unified handling
                    var identity = new SimConnectService.AircraftIdentity
                    {
                        Title = xpId.Title ?? "",
                        AtcType = xpId.AtcType ?? "",
                        AtcModel = xpId.AtcModel ?? "",
                        Category = xpId.Category ?? "",
                        LiveryName = xpId.LiveryName ?? ""
                    };
                    
                    // Try to resolve profile based on aircraft identity
                    if (aircraftBindingSvc.TryResolveProfile(identity, out var resolvedProfileId) && resolvedProfileId != Guid.Empty)
                    {
                        HangarControl.App.Logger?.LogInfo("MainWindow", "MW-AUTOSWITCH-003", 
                            $"X-Plane aircraft '{xpId.Title}' detected, switching to bound profile {resolvedProfileId}");

                        ProfileSwitchService.SwitchAll(resolvedProfileId, null, true);
                        profileStore.ActivateProfile(resolvedProfileId);
                    }
                }
                catch (Exception ex)
                {
                    HangarControl.App.Logger?.LogWarning("MainWindow", "MW-AUTOSWITCH-XP-ERROR", $"X-Plane aircraft auto-switch failed: {ex.Message}");
                }
            };
            
            _aircraftAutoSwitchHooked = true;
            HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-AUTOSWITCH-004", "Aircraft auto-switch handlers registered");
            
            // Request initial aircraft identity based on which simulator is configured
            if (ServiceGate.IsSimConnectConfigured)
            {
                SimConnectService.Instance.RequestAircraftIdentitySafe();
            }
            else if (ServiceGate.IsXPlaneConfigured)
            {
                HangarControl.Services.XPlane.XPlaneService.Instance.RequestAircraftIdentitySafe();
            }
            // For DCS/None: aircraft detection is event-driven
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogWarning("MainWindow", "MW-AUTOSWITCH-SETUP-ERROR", $"Failed to setup aircraft auto-switch: {ex.Message}");
        }
    }

    public void ShowNotice(string text)
    {
        NoticeToastText.Text = text;
        NoticeToast.Visibility = Visibility.Visible;
        // Each call restarts a 200 ms fade-in toward full opacity.
        NoticeToast.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
        // The previous timer is stopped, so repeated notices reset the 4-second display period
        // instead of stacking fade-outs.
        _noticeTimer?.Stop();
        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer?.Stop();
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
            fadeOut.Completed += (_, _) =>
            {
                // The toast collapses only when fully faded out, so a notice re-shown during the
                // fade-out stays visible.
                if (NoticeToast.Opacity == 0) NoticeToast.Visibility = Visibility.Collapsed;
            };
            NoticeToast.BeginAnimation(OpacityProperty, fadeOut);
        };
        _noticeTimer.Start();
    }

    /// <summary>
    /// Shutdown is bounded twice. The UI thread waits at most 3 seconds for the hardware stop and
    /// log flush, and a background watchdog kills the process after 8 seconds if it is still alive.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        try { HangarControl.Diagnostics.Services.UiStallWatch.Stop(); } catch { }

        // Record the exit reason before shutdown starts.
        HangarControl.App.LogShutdown(_isExiting ? "Exit from the tray menu" : "main window closed");

        // Safety watchdog: even if something below misbehaves, the process must
        // not outlive the window.
        _ = Task.Run(async () =>
        {
            // The watchdog counts from the start of OnClosed. It only matters if the process has
            // not exited by then. If it has, this task never runs.
            await Task.Delay(8000);
            try { HangarControl.Services.ControlBindings.BindingBulkWrite.FlushAll(); } catch { } // last-chance: never drop a deferred toggle write-back
            try { System.Diagnostics.Process.GetCurrentProcess().Kill(); } catch { }
        });

        try
        {
            if (_trialUpdateTimer != null)
            {
                _trialUpdateTimer.Stop();
                _trialUpdateTimer = null;
            }

            // Cancelled before stopping the runtimes, so an auto-start still in progress stops at
            // its next check instead of starting more runtimes during shutdown.
            try { _autoStartCts?.Cancel(); } catch { }

            // Stop the hardware in the background and bound the wait below so
            // the window always closes.
            var stopHardware = Task.Run(() =>
            {
                // Auto-close apps are closed first, then each runtime is stopped in its own try so
                // one failure does not skip the rest. DcsControlService is disposed here rather
                // than stopped.
                try { HangarControl.Services.AppLauncher.CloseAutoCloseApps(); } catch { }
                try { GlobalInputRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.Midi.MidiRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.Knobster.KnobsterRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.WinWing.WinWingRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.WinWing.WinWingMcduRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.HoneycombBravo.BravoRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.StreamDeck.StreamDeckPluginService.Instance.Stop(); } catch { }
                try { KeyboardRuntime.Instance.Stop(); } catch { }
                try { LogitechRadioPanelRuntime.Instance.Stop(); } catch { }
                try { LogitechMultiPanelRuntime.Instance.Stop(); } catch { }
                try { LogitechSwitchPanelRuntime.Instance.Stop(); } catch { }
                try { LogitechFipRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.WingFlex.WingFlexFcuCubeRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.WingFlex.WingFlexRmpRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.WingFlex.WingFlexDap500Runtime.Instance.Stop(); } catch { }
                try { HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.Stop(); } catch { }
                try { HangarControl.Services.TouchPanel.TouchPanelRuntime.Instance.Stop(false); } catch { }
                try { HangarControl.Services.DCS.DcsControlService.Instance.Dispose(); } catch { }
            });

            // Runs in parallel with the hardware stop. The flush itself is capped at 2 seconds,
            // then the logger is disposed if it supports IDisposable.
            var flushLogs = Task.Run(() =>
            {
                try
                {
                    HangarControl.App.Logger?.FlushAllAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
                }
                catch { }
                try
                {
                    (HangarControl.App.Logger as IDisposable)?.Dispose();
                }
                catch { }
            });

            // Bounded wait: a hardware call that never returns must not be able
            // to keep the process alive. After the cap, exit gracefully anyway.
            try { Task.WaitAll(new[] { stopHardware, flushLogs }, TimeSpan.FromSeconds(3)); } catch { }
        }
        catch (Exception ex)
        {
            try
            {
                HangarControl.App.Logger?.LogError("MainWindow", "MDRT-E-CLOSE", "Error in OnClosed", ex);
            }
            catch { }
        }

        // Reached after at most about 3 seconds of waiting, whether or not both tasks finished.
        base.OnClosed(e);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // Runs once the HWND exists but before the window is first shown. Placement restored here
        // sets _restoredPlacement before the Loaded handler checks it.
        base.OnSourceInitialized(e);

        // Restore saved window placement (position/size/maximized).
        RestoreWindowPlacement();

        // Attach the work-area watcher.
        DCSExportManager.Services.WindowWorkArea.Attach(this);

        // The caption colour needs the native handle, which first exists at this point.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        ApplyCaptionTheme(hwnd);

        // Re-apply the caption colours whenever the app theme flips. The work is
        // deferred to the UI dispatcher: drop the cached pages (_nav.Clear()
        // forces a fresh build on the next navigation), then refresh the caption colours.
        HangarControl.App.ThemeChanged += _ => Dispatcher.BeginInvoke(() =>
        {
            // Cached UserControl instances would display their last-rendered
            // colours, so we drop the navigation stack.
            _nav.Clear();

            try
            {
                var hwndNow = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                ApplyCaptionTheme(hwndNow);
            }
            catch
            {
            }
        });

        // Remove the window border on Windows 11 (API exists in 22H2+).
        const int DWMWA_COLOR_NONE = -2;
        var borderColor = DWMWA_COLOR_NONE;
        // DWMWA_COLOR_NONE (-2) removes the border colour. The return value is ignored, so Windows
        // versions without this attribute simply keep their border.
        DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(int));
    }

    /// <summary>
    /// Forces the title bar (caption) to follow the app theme regardless of the
    /// Windows personalisation setting.
    /// </summary>
    private static void ApplyCaptionTheme(IntPtr hwnd)
    {
        // Every theme other than Light is treated as dark.
        var useDark = HangarControl.App.CurrentTheme != ModernWpf.ApplicationTheme.Light ? 1 : 0;
        // A nonzero HRESULT from attribute 20 triggers a retry with attribute 19, using the same
        // value.
        if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int)) != 0)
        {
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref useDark, sizeof(int));
        }
    }

    /// <summary>
    /// The outgoing view is pushed only when the current content is a UserControl, so it can be
    /// returned to. Navigations slower than 100 ms are logged.
    /// </summary>
    public void NavigateTo(UserControl view)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        
        if (ContentHost.Content is UserControl current)
        {
            // Limit stack size to prevent memory leaks
            if (_nav.Count >= 10)
            {
                // Remove oldest entry (bottom of stack)
                var tempArray = _nav.ToArray();
                // ToArray lists the top of the stack first. Pushing elements Length-2 down to 0
                // rebuilds the stack in its original order without its bottom entry. For example,
                // 10 entries become 9, and the push below brings the count back to 10.
                _nav.Clear();
                for (int i = 0; i < tempArray.Length - 1; i++) // Keep all but one
                {
                    _nav.Push(tempArray[tempArray.Length - 2 - i]);
                }
            }
            _nav.Push(current);
        }
        
        ContentHost.Content = view;
        
        sw.Stop();
        if (sw.ElapsedMilliseconds > 100) // Log slow navigations
        {
            HangarControl.Diagnostics.Services.HcLog.Trace("MainWindow", $"⚠️ SLOW NAVIGATION: {view.GetType().Name} took {sw.ElapsedMilliseconds}ms");
            HangarControl.App.Logger?.LogWarning("Performance", "PERF-NAV", $"Navigation to {view.GetType().Name} took {sw.ElapsedMilliseconds}ms");
        }
    }

    /// <summary>
    /// True only while the stack is non-empty. NavigateBack still works with an empty stack by
    /// showing a new HomeView.
    /// </summary>
    public bool CanGoBack => _nav.Count > 0;

    public void NavigateBack()
    {
        // An empty history falls back to a fresh HomeView instead of throwing.
        if (_nav.Count > 0)
            ContentHost.Content = _nav.Pop();
        else
            ContentHost.Content = new HomeView();
        PreserveStreamDeckState();
    }

    private void OnCloseWindow(object sender, ExecutedRoutedEventArgs e) => SystemCommands.CloseWindow(this);
    private void OnMinimizeWindow(object sender, ExecutedRoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void OnMaximizeWindow(object sender, ExecutedRoutedEventArgs e) => SystemCommands.MaximizeWindow(this);
    private void OnRestoreWindow(object sender, ExecutedRoutedEventArgs e) => SystemCommands.RestoreWindow(this);
    private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e)
    {
        // Maximise and restore are offered only when the window is resizable.
        e.CanExecute = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
    }

    /// <summary>
    /// Refreshes Stream Deck state after mode/settings changes.
    /// </summary>
    private void PreserveStreamDeckState()
    {
        // Stream Deck connection is automatic via WebSocket plugin - no manual reload needed
    }

    // Find nearest ancestor matching a predicate
    private static FrameworkElement? FindAncestorFE(DependencyObject start, Predicate<FrameworkElement> pred)
        => FindAncestor(start, pred);

    // Find nearest ancestor matching a predicate (typed search helper)
    private static FrameworkElement? FindAncestor(DependencyObject start, Predicate<FrameworkElement> pred)
    {
        // The search includes the start element itself and stops at the visual root. It returns
        // null when nothing matches.
        var d = start;
        while (d != null)
        {
            if (d is FrameworkElement fe && pred(fe)) return fe;
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    private void OnDeviceDoubleClick_OpenWinWing(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Updates the trial status banner display based on current trial state and license status.
    /// Uses TrialManager as the single source of truth for trial state.
    /// </summary>
    public void UpdateTrialStatusDisplay()
    {
        // Any failure while reading trial or licence state hides the banner rather than showing
        // stale text.
        try
        {
            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRIAL-UI-001", "UpdateTrialStatusDisplay() called");
            
            // Check if we're in restricted mode first
            var rb = System.Windows.Application.Current.Properties.Contains("RestrictedMode");
            // Restricted mode takes precedence over the trial state. The flag must be a boolean
            // true; any other value counts as not restricted.
            var restricted = rb && System.Windows.Application.Current.Properties["RestrictedMode"] is bool restrictedFlag && restrictedFlag;
            
            if (restricted)
            {
                var reason = System.Windows.Application.Current.Properties["RestrictedReason"]?.ToString();
                HangarControl.App.Logger?.LogWarning("MainWindow", "TRIAL-UI-002", "Restricted mode detected - showing expired banner");
                TrialStatusText.Text = "⚠ Trial Expired - License Required";
                TrialStatusBanner.Visibility = Visibility.Visible;
                return;
            }
            
            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRIAL-UI-003", "No restricted mode - checking trial status");
            
            // Get trial state from TrialManager (single source of truth)
            var trialManager = new TrialManager();
            var trialState = trialManager.GetState(5);

            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRIAL-UI-004", $"Trial state: {trialState.Kind} | Started: {trialState.Started} | Days: {trialState.Days}");

            // Update display based on trial state
            switch (trialState.Kind)
            {
                case TrialStateKind.Active:
                    // Trial is active - calculate time remaining from license data (has ExpiresAt)
                    var licenseData = trialManager.GetLicenseData();
                    if (licenseData != null && licenseData.IsTrial && licenseData.ExpiresAt.HasValue)
                    {
                        // This difference is taken against UtcNow and ignores DateTimeKind, so
                        // ExpiresAt has to be a UTC time for the remaining time to be right.
                        var timeRemaining = licenseData.ExpiresAt.Value - DateTime.UtcNow;
                        HangarControl.App.Logger?.LogVerbose("MainWindow", "TRIAL-UI-005", 
                            $"Time calculation: ExpiresAt={licenseData.ExpiresAt.Value} | " +
                            $"Now={DateTime.UtcNow} | Remaining={timeRemaining}");
                        
                        var totalMinutes = timeRemaining.TotalMinutes;
                        
                        if (totalMinutes < 0)
                        {
                            // Negative time shouldn't happen for active trial, but handle it
                            HangarControl.App.Logger?.LogWarning("MainWindow", "TRIAL-UI-006", "Trial time negative - hiding banner");
                            TrialStatusBanner.Visibility = Visibility.Collapsed;
                        }
                        else if (totalMinutes < 60)
                        {
                            // Rounded up with a floor of 1, so the banner never shows 0. For
                            // example, 59.2 minutes shows "60 minutes" and 0.3 minutes shows "1
                            // minute".
                            var minutes = (int)Math.Max(1, Math.Ceiling(totalMinutes));
                            TrialStatusText.Text = minutes == 1 ? "Trial: 1 minute remaining" : $"Trial: {minutes} minutes remaining";
                            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRIAL-UI-007", $"Showing minutes: {minutes}");
                            TrialStatusBanner.Visibility = Visibility.Visible;
                        }
                        else if (timeRemaining.TotalHours < 24)
                        {
                            // This branch covers 60 minutes up to 24 hours, rounded up. For
                            // example, 1.5 hours shows "2 hours" and 23.1 hours shows "24 hours".
                            var hours = (int)Math.Max(1, Math.Ceiling(timeRemaining.TotalHours));
                            TrialStatusText.Text = hours == 1 ? "Trial: 1 hour remaining" : $"Trial: {hours} hours remaining";
                            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRIAL-UI-008", $"Showing hours: {hours}");
                            TrialStatusBanner.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // This branch covers 24 hours and more, rounded up. For example, 24.5
                            // hours (1.02 days) shows "2 days".
                            var days = (int)Math.Max(1, Math.Ceiling(timeRemaining.TotalDays));
                            TrialStatusText.Text = days == 1 ? "Trial: 1 day remaining" : $"Trial: {days} days remaining";
                            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRIAL-UI-009", $"Showing days: {days}");
                            TrialStatusBanner.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        // Active trial but no ExpiresAt - shouldn't happen, but handle graceful
                        HangarControl.App.Logger?.LogWarning("MainWindow", "TRIAL-UI-010", "Active trial but missing license data - hiding banner");
                        TrialStatusBanner.Visibility = Visibility.Collapsed;
                    }
                    break;

                // A licensed install never shows the banner.
                case TrialStateKind.Licensed:
                    // Licensed - hide banner (user has access)
                    HangarControl.App.Logger?.LogVerbose("MainWindow", "TRIAL-UI-011", "Licensed - hiding banner");
                    TrialStatusBanner.Visibility = Visibility.Collapsed;
                    break;

                case TrialStateKind.NotStarted:
                case TrialStateKind.Expired:
                    // Unexpected here - hide banner
                    HangarControl.App.Logger?.LogWarning("MainWindow", "TRIAL-UI-012", $"Unexpected state at MainWindow: {trialState.Kind} - hiding banner");
                    TrialStatusBanner.Visibility = Visibility.Collapsed;
                    break;
            }
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogWarning("Licensing", "LIC-UI-001", $"Failed to update trial status display: {ex.Message}");
            // Hide banner on error
            TrialStatusBanner.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Switches the app to restricted mode instantly without restart (e.g., after trial expiration).
    /// Faster and smoother than restarting the entire app.
    /// </summary>
    public void EnterRestrictedModeLive(string reason)
    {
        // The restricted flag is set first, so TryAutoStartService and UpdateTrialStatusDisplay
        // already see it. This calls UI elements directly, so it has to run on the UI thread. All
        // stops except the touch panel run synchronously on that thread.
        try
        {
            // 1. Set restricted mode flag
            System.Windows.Application.Current.Properties["RestrictedMode"] = true;
            System.Windows.Application.Current.Properties["RestrictedReason"] = reason;
            
            // 2. Stop all device reading and simulator connections
            try { _autoStartCts?.Cancel(); } catch { }
            try { GlobalInputRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.Midi.MidiRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.Knobster.KnobsterRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.WinWing.WinWingRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.WinWing.WinWingMcduRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.HoneycombBravo.BravoRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.StreamDeck.StreamDeckPluginService.Instance.Stop(); } catch { }
            try { KeyboardRuntime.Instance.Stop(); } catch { }
            try { LogitechRadioPanelRuntime.Instance.Stop(); } catch { }
            try { LogitechMultiPanelRuntime.Instance.Stop(); } catch { }
            try { LogitechSwitchPanelRuntime.Instance.Stop(); } catch { }
            try { LogitechFipRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.DedicatedEncoders.DedicatedEncoderRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.WingFlex.WingFlexFcuCubeRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.WingFlex.WingFlexRmpRuntime.Instance.Stop(); } catch { }
            try { HangarControl.Services.WingFlex.WingFlexDap500Runtime.Instance.Stop(); } catch { }
            // Touch panel teardown off the UI thread
            try { _ = Task.Run(() => HangarControl.Services.TouchPanel.TouchPanelRuntime.Instance.Stop(false)); } catch { }
            // DcsControlService is stopped here, whereas window close disposes it.
            try { HangarControl.Services.DCS.DcsControlService.Instance.Stop(); } catch { }
            
            // 3. Update UI to show restricted mode banner
            UpdateTrialStatusDisplay();
            
            var logger = HangarControl.App.Logger;
            logger?.LogWarning("MainWindow", "MW-RESTRICT-LIVE", $"Session moved to restricted mode: {reason}");
        }
        catch (Exception ex)
        {
            var logger = HangarControl.App.Logger;
            logger?.LogWarning("MainWindow", "MW-RESTRICT-LIVE-ERR", $"Failed to enter restricted mode live: {ex.Message}");
        }
    }

    private void ViewLicensing_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            NavigateTo(new SettingsView());
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogWarning("Navigation", "NAV-001", $"Failed to navigate to licensing view: {ex.Message}");
        }
    }

    private void Documentation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rootPath = StoragePaths.DocumentationRootPath();
            // The folder is created first, so Explorer opens an empty folder instead of failing
            // when it does not exist yet.
            Directory.CreateDirectory(rootPath);
            System.Diagnostics.Process.Start("explorer.exe", rootPath);
            HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-DOC-001", $"Opened documentation folder: {rootPath}");
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogWarning("MainWindow", "MW-DOC-E001", $"Failed to open documentation folder: {ex.Message}", ex);
            CustomMessageBox.Show(this, $"Could not open documentation folder.\n\n{ex.Message}", "Documentation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SetWindowTitle()
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
            {
                var versionString = $"v{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
                Title = $"HangarControl {versionString}";
                
                // Log version for diagnostics
                HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-VER-001", $"Application version: {versionString}");
            }
            else
            {
                Title = "HangarControl";
            }
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogWarning("MainWindow", "MW-VER-E001", $"Failed to retrieve application version: {ex.Message}");
            Title = "HangarControl";
        }
    }

    /// <summary>
    /// The RequiresRegistration flag is removed before the dialog, so the prompt appears once per
    /// flag set.
    /// </summary>
    private void MainWindow_CheckRegistration(object sender, RoutedEventArgs e)
    {
        // Check if we need to show registration dialog (from RegisterCommand)
        if (System.Windows.Application.Current.Properties.Contains("RequiresRegistration") &&
            System.Windows.Application.Current.Properties["RequiresRegistration"] is bool requiresReg && requiresReg)
        {
            // Clear the flag
            System.Windows.Application.Current.Properties.Remove("RequiresRegistration");

            // Show registration dialog
            var result = HangarControl.Views.CustomMessageBox.Show(
                this,
                "HangarControl requires registration to run.\n\n" +
                "Please register using your NortaLin.com account:\n\n" +
                "• With a license key: Full activation\n" +
                "• Without a key: 5-day trial",
                "Registration Required",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Navigate to license view
            NavigateTo(new SettingsView());
        }
    }

    /// <summary>
    /// Initializes the system tray icon and context menu.
    /// </summary>
    private void InitializeTrayIcon()
    {
        try
        {
            // Try to load icon from assembly location
            Icon? trayIcon = null;
            // Assembly.Location is an empty string in single-file deployments. Extraction then
            // falls back to the process path and finally to the stock application icon.
            string? exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                trayIcon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            }

            // If no icon found, try the process executable
            if (trayIcon == null)
            {
                string? processPath = System.Environment.ProcessPath;
                if (!string.IsNullOrEmpty(processPath) && File.Exists(processPath))
                {
                    trayIcon = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
                }
            }

            // Fallback to default application icon
            if (trayIcon == null)
            {
                // The icon is never null after this point. HideToTray refuses to hide when the
                // icon is missing.
                trayIcon = SystemIcons.Application;
            }

            // Create tray icon
            _trayIcon = new NotifyIcon
            {
                Icon = trayIcon,
                Text = "HangarControl - Running",
                Visible = false
            };

            // Handle tray icon left click to restore window
            _trayIcon.MouseClick += (s, e) =>
            {
                // Only the left button restores. The right button opens the context menu.
                if (e.Button == MouseButtons.Left)
                {
                    RestoreWindow();
                }
            };

            // Create context menu
            var contextMenu = new ContextMenuStrip();

            var showItem = new ToolStripMenuItem("Show HangarControl");
            showItem.Click += (s, e) => RestoreWindow();
            showItem.Font = new System.Drawing.Font(showItem.Font, System.Drawing.FontStyle.Bold);
            contextMenu.Items.Add(showItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            var moveToPrimaryItem = new ToolStripMenuItem("Move Window to Primary Monitor");
            moveToPrimaryItem.Click += (s, e) => MoveToPrimaryMonitor();
            contextMenu.Items.Add(moveToPrimaryItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            var exitItem = new ToolStripMenuItem("Exit");
            exitItem.Click += (s, e) => ExitApplication();
            contextMenu.Items.Add(exitItem);

            _trayIcon.ContextMenuStrip = contextMenu;

            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRAY-001", "System tray icon initialized");
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogError("MainWindow", "TRAY-002", $"Failed to initialize tray icon: {ex.Message}");
        }
    }

    /// <summary>
    /// Restores the window from tray mode to normal.
    /// </summary>
    private void RestoreWindow()
    {
        try
        {
            // Show comes before the state change because a window hidden to the tray is not
            // visible. Once restored, the tray icon is hidden again.
            Show();
            WindowState = System.Windows.WindowState.Normal;
            this.Activate();
            
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
            }

            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRAY-003", "Window restored from tray");
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogError("MainWindow", "TRAY-004", $"Failed to restore window: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows or hides the tray icon based on whether a remote is connected.
    /// </summary>
    internal void SetRemoteTrayIcon(bool visible)
    {
        try
        {
            if (_trayIcon != null && _trayIcon.Icon != null)
            {
                _trayIcon.Visible = visible;
            }
        }
        catch { }
    }

    /// <summary>
    /// Hides the window to system tray.
    /// </summary>
    private void HideToTray()
    {
        try
        {
            // Defensive: when the icon is missing the notify area renders empty,
            // which the user reads as "the app disappeared" — so refuse to hide instead.
            if (_trayIcon == null || _trayIcon.Icon == null)
            {
                HangarControl.App.Logger?.LogWarning("MainWindow", "TRAY-005a",
                    "Tray icon not available — keeping window in taskbar instead of hiding");
                return;
            }

            // The tray icon becomes visible only when the window is hidden, so the app never has
            // both or neither on screen.
            Hide();
            _trayIcon.Visible = true;

            // Tag marks that the balloon was shown, so it appears once per tray icon instance.
            if (_trayIcon.Tag?.ToString() != "notified")
            {
                _trayIcon.Tag = "notified";
                _trayIcon.ShowBalloonTip(2000, "HangarControl",
                    "HangarControl is still running. Double-click tray icon to restore.",
                    ToolTipIcon.Info);
            }

            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRAY-005", "Window hidden to tray");
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogError("MainWindow", "TRAY-006", $"Failed to hide to tray: {ex.Message}");
        }
    }

    /// <summary>
    /// Exits the application completely.
    /// </summary>
    private void ExitApplication()
    {
        try
        {
            var result = System.Windows.MessageBox.Show(
                "Exit HangarControl?\n\nAll hardware services will stop.",
                "Exit HangarControl",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                HangarControl.App.Logger?.LogVerbose("MainWindow", "TRAY-007", "User confirmed exit from tray");
                // Set before Shutdown so OnClosing does not cancel the close into the tray, and
                // OnClosed logs the tray exit reason.
                _isExiting = true;
                System.Windows.Application.Current.Shutdown();
            }
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogError("MainWindow", "TRAY-008", $"Failed to exit application: {ex.Message}");
        }
    }

    /// <summary>
    /// Overrides window state changes to support tray minimize.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);

        // A minimise always hides to the tray while MinimizeToTray is on, including the minimise
        // applied by StartMinimized.
        if (WindowState == System.Windows.WindowState.Minimized && _minimizeToTray)
        {
            HideToTray();
        }
    }

    /// <summary>
    /// Overrides window closing to support close-to-tray behavior.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Placement is saved on every close attempt, even one that is then turned into
        // hide-to-tray.
        SaveWindowPlacement();

        // Close-to-tray applies only to closes not started by the tray Exit command.
        if (_closeToTray && !_isExiting)
        {
            e.Cancel = true;
            HideToTray();
            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRAY-009", "Close button intercepted - hiding to tray");
        }
        else
        {
            // The icon is disposed only on a real close, so the notification area is not left with
            // a dead icon.
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRAY-010", "Window closing - tray icon disposed");
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Persists the current window bounds and maximized state to UI settings.
    /// When maximized, the restore bounds are saved so unmaximizing returns
    /// the window to a sensible size/position. Saved alongside a display
    /// signature so the placement can be validated against monitor topology.
    /// </summary>
    private void SaveWindowPlacement()
    {
        try
        {
            var isMaximized = WindowState == WindowState.Maximized;
            Rect bounds;
            // In Normal state the live bounds are saved. When maximised or minimised, the restore
            // bounds are saved instead, so the stored size is the unmaximised one. A minimised
            // window is stored with the maximised flag off.
            if (WindowState == WindowState.Normal)
            {
                bounds = new Rect(Left, Top, Width, Height);
            }
            else if (RestoreBounds != Rect.Empty)
            {
                bounds = RestoreBounds;
            }
            else
            {
                return;
            }

            // Invalid bounds are not written, so the previously saved placement stays in effect.
            if (double.IsNaN(bounds.Left) || double.IsNaN(bounds.Top) || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            var store = new SettingsStore();
            var ui = store.LoadUiSettings();
            ui.WindowLeft = bounds.Left;
            ui.WindowTop = bounds.Top;
            ui.WindowWidth = bounds.Width;
            ui.WindowHeight = bounds.Height;
            ui.WindowMaximized = isMaximized;
            // The signature is written with the bounds, so RestoreWindowPlacement can tell whether
            // the monitor layout changed since the save.
            ui.WindowDisplaySignature = CurrentDisplaySignature();
            store.SaveUiSettings(ui);
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogWarning("MainWindow", "MW-PLACE-SAVE", $"Failed to save window placement: {ex.Message}");
        }
    }

    /// <summary>
    /// Restores the saved window placement. If the saved position sits on a
    /// monitor that no longer exists (or is otherwise off-screen), the window
    /// is moved to a safe location on the primary display instead.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        try
        {
            var ui = new SettingsStore().LoadUiSettings();
            // All four values must have been saved. Otherwise the XAML defaults and CenterScreen
            // apply.
            if (ui.WindowLeft is not { } savedLeft
                || ui.WindowTop is not { } savedTop
                || ui.WindowWidth is not { } savedWidth
                || ui.WindowHeight is not { } savedHeight)
            {
                return;
            }
            if (savedWidth <= 0 || savedHeight <= 0)
            {
                return;
            }

            // Topology check FIRST and authoritatively: if the display layout changed
            // since the last run, recenter on the primary unconditionally. The visibility
            // heuristic below could otherwise accept a stale position when the old spot
            // still overlaps a surviving monitor's virtual-screen area.
            var sig = ui.WindowDisplaySignature ?? "";
            // An empty saved signature skips this check and goes straight to the visibility test.
            // That covers no signature stored and a failed signature read.
            if (sig.Length > 0 && !string.Equals(sig, CurrentDisplaySignature(), StringComparison.Ordinal))
            {
                var topoPrimary = SystemParameters.WorkArea;
                savedWidth = Math.Min(savedWidth, topoPrimary.Width);
                savedHeight = Math.Min(savedHeight, topoPrimary.Height);
                // Manual is required because the XAML requests CenterScreen, which would otherwise
                // override Left and Top.
                WindowStartupLocation = WindowStartupLocation.Manual;
                // The window is centred in the primary work area after its size is capped to it.
                // For example, a 1200 × 800 window in a 1920 × 1040 area at 0,0 ends up at left
                // 360, top 120.
                Left = topoPrimary.Left + (topoPrimary.Width - savedWidth) / 2;
                Top = topoPrimary.Top + (topoPrimary.Height - savedHeight) / 2;
                this.Width = savedWidth;
                this.Height = savedHeight;
                // Maximised is applied after the bounds are set, so those bounds become the
                // restore bounds.
                if (ui.WindowMaximized)
                {
                    WindowState = WindowState.Maximized;
                }
                _restoredPlacement = true;
                HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-PLACE-TOPO",
                    "Monitor layout changed since last run - window recentered on primary display");
                return;
            }

            // Cap the restored size to the virtual screen so the window cannot
            // exceed the available desktop area on single-monitor setups.
            var screenLeft = SystemParameters.VirtualScreenLeft;
            var screenTop = SystemParameters.VirtualScreenTop;
            var screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
            var screenBottom = screenTop + SystemParameters.VirtualScreenHeight;
            // Once capped to the virtual screen size, the window always fits, which the clamping
            // below relies on.
            savedWidth = Math.Min(savedWidth, SystemParameters.VirtualScreenWidth);
            savedHeight = Math.Min(savedHeight, SystemParameters.VirtualScreenHeight);

            // Keep the saved position if enough of the window is visible on the
            // virtual screen: the title bar must stay above the bottom edge, and
            // the window mustn't sit entirely off the right/left edges.
            bool horizOk = savedLeft + savedWidth - 80 > screenLeft &&
                           savedLeft + 80 < screenRight;
            // At least 80 DIP must overlap the virtual screen horizontally, and the top edge must
            // lie between 80 above the screen top and 10 above the screen bottom. For example, on
            // a 0–1920 virtual screen a saved left of 1850 fails (1850 + 80 ≥ 1920) and the window
            // is recentred.
            bool vertOk = savedTop + 80 > screenTop && // top mustn't be far above screen top
                           savedTop < screenBottom - 10; // top mustn't be below screen bottom (titlebar stays visible)

            if (!horizOk || !vertOk)
            {
                // Window is either off the screen horizontally or vertically.
                // Recenter on the primary display.
                var primary = SystemParameters.WorkArea;
                savedLeft = primary.Left + (primary.Width - savedWidth) / 2;
                savedTop = primary.Top + (primary.Height - savedHeight) / 2;
            }
            else
            {
                // Position is partially visible; clamp so it stays on screen.
                if (savedLeft < screenLeft) savedLeft = screenLeft;
                if (savedTop < screenTop) savedTop = screenTop;
                // The right and bottom clamps run after the left and top clamps. Because the size
                // was capped above, they can never push the window back past the left or top edge.
                if (savedLeft + savedWidth > screenRight) savedLeft = screenRight - savedWidth;
                if (savedTop + savedHeight > screenBottom) savedTop = screenBottom - savedHeight;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = savedLeft;
            Top = savedTop;
            this.Width = savedWidth;
            this.Height = savedHeight;

            if (ui.WindowMaximized)
            {
                WindowState = WindowState.Maximized;
            }

            // Marks the placement as applied, so the Loaded handler skips its first-run
            // enlargement.
            _restoredPlacement = true;
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogWarning("MainWindow", "MW-PLACE-RESTORE", $"Failed to restore window placement: {ex.Message}");
        }
    }

    /// <summary>
    /// Fingerprint of the current monitor layout: left/top/width/height plus
    /// the primary flag of every screen, in a stable order. Written next to the
    /// saved placement so a later topology change can be detected.
    /// </summary>
    private static string CurrentDisplaySignature()
    {
        try
        {
            // Sorted ordinally so the order of screen enumeration does not change the result. Two
            // monitors might give "0,0,1920,1080,1|1920,0,2560,1440,0". These are Windows Forms
            // bounds and are compared only against other signatures, never against WPF
            // coordinates.
            return string.Join("|",
                System.Windows.Forms.Screen.AllScreens
                    .Select(sc => $"{sc.Bounds.Left},{sc.Bounds.Top},{sc.Bounds.Width},{sc.Bounds.Height},{(sc.Primary ? 1 : 0)}")
                    .OrderBy(p => p, StringComparer.Ordinal));
        }
        catch
        {
            // An empty signature saved on failure disables the topology check on the next restore.
            return "";
        }
    }

    /// <summary>
    /// Repositions the window onto the primary display, sized to fit the primary
    /// display's work area (never the virtual screen, which can span every
    /// monitor). Intended as a recovery path when the window ends up stranded
    /// on a monitor the user can no longer use.
    /// </summary>
    public void MoveToPrimaryMonitor()
    {
        try
        {
            // Use the WPF work area, the same coordinate space used for Left/Top/Width/Height.
            var primary = SystemParameters.WorkArea;
            // The window is returned to Normal first so the size and position set below take
            // effect directly.
            if (WindowState != WindowState.Normal)
            {
                WindowState = WindowState.Normal;
            }
            var width = Width;
            var height = Height;
            // A missing or zero size falls back to 75% of the work area, e.g. 1440 × 780 on a 1920
            // × 1040 work area.
            if (double.IsNaN(width) || width <= 0) width = primary.Width * 0.75;
            if (double.IsNaN(height) || height <= 0) height = primary.Height * 0.75;

            // The size is capped to the primary work area, not the virtual screen, so the window
            // fits on that one monitor.
            width = Math.Min(width, primary.Width);
            height = Math.Min(height, primary.Height);

            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = width;
            Height = height;
            Left = primary.Left + (primary.Width - width) / 2;
            Top = primary.Top + (primary.Height - height) / 2;
            Show();
            Activate();
            // Force to foreground: pulse Topmost so the window comes to the front.
            var wasTopmost = Topmost;
            Topmost = true;
            // Turning Topmost on and then back to its previous value brings the window to the front
            // while keeping the AlwaysOnTop setting applied in the constructor.
            Topmost = wasTopmost;
            // Give keyboard focus to the restored window.
            this.Focus();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
            }
            // The new placement is saved at once, so the next launch starts on the primary display
            // even without a clean close.
            SaveWindowPlacement();

            HangarControl.App.Logger?.LogVerbose("MainWindow", "MW-PLACE-PRIMARY",
                "Window moved to primary display by user request");
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogWarning("MainWindow", "MW-PLACE-PRIMARY-FAIL",
                $"Failed to move window to primary display: {ex.Message}");
        }
    }

    /// <summary>
    /// Refreshes tray settings from storage without restarting.
    /// Called after settings are saved to apply tray behavior changes.
    /// </summary>
    public void RefreshTraySettings()
    {
        try
        {
            var store = new SettingsStore();
            var ui = store.LoadUiSettings();
            // Only the tray flags are reloaded here. AlwaysOnTop and the startup options are not
            // reapplied.
            _minimizeToTray = ui.MinimizeToTray;
            _closeToTray = ui.CloseToTray;

            HangarControl.App.Logger?.LogVerbose("MainWindow", "TRAY-011",
                $"Tray settings refreshed: MinimizeToTray={_minimizeToTray}, CloseToTray={_closeToTray}");
        }
        catch (Exception ex)
        {
            HangarControl.App.Logger?.LogError("MainWindow", "TRAY-012", $"Failed to refresh tray settings: {ex.Message}");
        }
    }
}
