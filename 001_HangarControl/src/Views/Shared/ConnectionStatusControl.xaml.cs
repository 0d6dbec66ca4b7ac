/*
 * Shows a coloured dot, a text label and an optional retry button for the active simulator's
 * connection. A 500 ms DispatcherTimer runs only between Loaded and Unloaded and calls
 * UpdateConnectionStatus. That method reads the simulator type from ServiceGate and asks the
 * matching service whether it is connected. It redraws only when the state or the simulator type
 * changes. RetryButton_Click sets a retrying flag that shows "Connecting" until a connection
 * appears, the retry throws, or a 3-second one-shot timer clears it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HangarControl.Services;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;
using HangarControl.Services.DCS;

namespace HangarControl.Views.Shared
{
    /// <summary>
    /// Small status indicator that shows the connection state to the simulator.
    /// Reusable across all views that need a simulator connection indicator.
    /// Polls connection state every 500ms.
    /// </summary>
    public partial class ConnectionStatusControl : UserControl
    {
        /// <summary>
        /// Defaults to true. It is read only while redrawing, so a change shows up at the next
        /// change of state or simulator type.
        /// </summary>
        public static readonly DependencyProperty ShowRetryButtonProperty =
            DependencyProperty.Register(nameof(ShowRetryButton), typeof(bool), typeof(ConnectionStatusControl),
                new PropertyMetadata(true));

        public bool ShowRetryButton
        {
            get => (bool)GetValue(ShowRetryButtonProperty);
            set => SetValue(ShowRetryButtonProperty, value);
        }

        private readonly DispatcherTimer _statusTimer;
        /// <summary>
        /// UpdateConnectionStatus never produces Unknown, so the first call always passes the
        /// unchanged check and draws.
        /// </summary>
        private ConnectionState _lastState = ConnectionState.Unknown;
        private bool _isRetrying;
        private string _lastSimType = "";

        private enum ConnectionState { Unknown, Connected, Disconnected, Connecting }

        public ConnectionStatusControl()
        {
            InitializeComponent();

            // A DispatcherTimer ticks on the UI thread, so the handler can set control properties
            // directly.
            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _statusTimer.Tick += StatusTimer_Tick;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _statusTimer.Start();
            // Draws at once rather than waiting up to 500 ms for the first tick.
            UpdateConnectionStatus();
        }

        /// <summary>
        /// Polling stops while the control is out of the visual tree, and Loaded starts it again.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e) => _statusTimer.Stop();

        private void StatusTimer_Tick(object? sender, EventArgs e) => UpdateConnectionStatus();

        private void UpdateConnectionStatus()
        {
            // An unrecognised simulator type stays false, so it shows as "Not Connected to
            // Simulator". For "ats", the state is whether ServiceGate is running rather than a
            // link.
            bool isConnected = false;
            var simType = ServiceGate.ActiveSimulatorType;
            if (simType == "msfs" || simType == "custom")
                isConnected = SimConnectService.Instance.IsConnected;
            else if (simType == "xplane")
                isConnected = XPlaneService.Instance.IsConnected;
            else if (simType == "dcs")
                isConnected = DcsControlService.Instance.IsConnected;
            else if (simType == "ats")
                isConnected = ServiceGate.IsRunning;

            ConnectionState newState;
            // Retrying outranks Disconnected, so a failed link reads as Connecting while the flag
            // is set. Any successful connection clears the flag.
            if (_isRetrying && !isConnected)
                newState = ConnectionState.Connecting;
            else if (isConnected)
            {
                newState = ConnectionState.Connected;
                _isRetrying = false;
            }
            else
                newState = ConnectionState.Disconnected;

            // Avoid UI updates when state and sim type are unchanged
            if (newState == _lastState && simType == _lastSimType) return;
            // A change of simulator type alone forces a redraw. For example, switching from msfs
            // to xplane while disconnected changes the label from MSFS to X-Plane.
            _lastState = newState;
            _lastSimType = simType;
            string sim = simType switch
            {
                "msfs" => "MSFS",
                "xplane" => "X-Plane",
                "dcs" => "DCS",
                "ats" => "ATS/ETS2",
                "custom" => "Custom Simulator",
                _ => "Simulator",
            };

            switch (newState)
            {
                case ConnectionState.Connected:
                    StatusDot.Fill = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    // ATS is worded as a service being active or inactive, not as a connection.
                    StatusText.Text = simType == "ats"
                        ? $"{sim} Service Active"
                        : $"Connected to {sim}";
                    // Takes the theme brush when the resource exists and falls back to white
                    // otherwise.
                    StatusText.Foreground = TryFindResource("App.TextBrush") as Brush
                        ?? new SolidColorBrush(Colors.White);
                    RetryButton.Visibility = Visibility.Collapsed;
                    break;

                case ConnectionState.Disconnected:
                    StatusDot.Fill = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                    StatusText.Text = simType == "ats"
                        ? $"{sim} Service Inactive"
                        : $"Not Connected to {sim}";
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                    // The retry button appears only in the Disconnected and Connecting states, and
                    // only when ShowRetryButton is true.
                    RetryButton.Visibility = ShowRetryButton ? Visibility.Visible : Visibility.Collapsed;
                    break;

                case ConnectionState.Connecting:
                    StatusDot.Fill = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                    StatusText.Text = $"Connecting to {sim}...";
                    StatusText.Foreground = TryFindResource("App.TextSecondaryBrush") as Brush
                        ?? new SolidColorBrush(Colors.Gray);
                    RetryButton.Visibility = ShowRetryButton ? Visibility.Visible : Visibility.Collapsed;
                    break;

                default:
                    StatusDot.Fill = Helpers.ThemePalette.Bg(158, 158, 158);
                    StatusText.Text = "Status Unknown";
                    StatusText.Foreground = TryFindResource("App.TextSecondaryBrush") as Brush
                        ?? new SolidColorBrush(Colors.Gray);
                    RetryButton.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            _isRetrying = true;
            // While still disconnected, this turns the dot orange before the reconnect call runs.
            // If the simulator is already connected, the flag is cleared here.
            UpdateConnectionStatus(); // immediate UI feedback while waiting

            try
            {
                var simType = ServiceGate.ActiveSimulatorType;
                if (simType == "msfs" || simType == "custom")
                {
                    // MSFS and the custom simulator share the SimConnect service.
                    SimConnectService.ForceReconnect();
                }
                else if (simType == "xplane")
                {
                    XPlaneService.Instance.EnsureStarted();
                }
                else if (simType == "dcs")
                {
                    // No explicit reconnect — restart the service so the listener re-binds.
                    var svc = DcsControlService.Instance;
                    svc.Stop();
                    svc.Start(34380);
                }
            }
            catch (Exception ex)
            {
                // A failed retry is only logged. Clearing the flag lets the next tick show
                // Disconnected again.
                Diagnostics.Services.HcLog.Trace("ConnectionStatusControl",
                    $"[ConnectionStatus] Retry failed: {ex.Message}");
                // Types without a branch here, such as "ats", start no reconnect, so they show
                // Connecting until the timeout or until the service runs.
                _isRetrying = false;
            }

            // Reset retrying flag after a reasonable timeout
            var retryTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Each click makes its own timer, and stopping it in its first tick makes it one-shot.
            // After 3 s the flag clears if it is still set.
            retryTimeout.Tick += (s, args) =>
            {
                retryTimeout.Stop();
                // If a connection arrived, the flag is already false and nothing is redrawn.
                if (_isRetrying)
                {
                    _isRetrying = false;
                    // Redraws now instead of waiting up to 500 ms for the next tick.
                    UpdateConnectionStatus();
                }
            };
            // Each click starts its own timer. The first one to fire clears the shared flag, so
            // rapid clicks can shorten a later retry's 3-second window.
            retryTimeout.Start();
        }
    }
}
