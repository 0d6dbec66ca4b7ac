/*
 * Builds the whole voice-command settings screen in code: the constructor resolves the device's
 * scoped store ids, loads saved voice settings, creates every control, fills them, and only then
 * clears _loading. Listener events from the VoiceRuntime singleton are subscribed on Loaded and
 * removed on Unloaded, and each handler re-queues its work onto the dispatcher before touching
 * controls. Setting changes are saved through a 700 ms timer that calls FlushSettings, and
 * unloading flushes any pending save. The hold-to-talk button and unloading both drive SetTalking,
 * so the runtime is always told to stop talking when the view goes away.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// Voice command configuration: the phrase → action list per profile/device,
/// plus the listening, model, AI and log settings. Settings are saved shortly after each change.
/// </summary>
public sealed partial class VoiceConfigView : UserControl
{
    private const string MODULE_ID = "VoiceConfigView";
    private readonly ButtonBindingStore _bindingStore = new();
    private readonly Guid _profileId;
    private readonly Guid _deviceId;
    /// <summary>
    /// Scoped id for this profile and device pair, computed once by ScopedIds.ForDevice in the
    /// constructor.
    /// </summary>
    private readonly Guid _storeId;
    /// <summary>
    /// Scoped ids for each ancestor profile on the same device, in inheritance-chain order,
    /// excluding this profile itself; empty when the profile has no parents or the chain lookup
    /// fails.
    /// </summary>
    private readonly Guid[] _parentScopedIds;
    /// <summary>
    /// Starts true and is cleared only at the very end of the constructor, after controls have been
    /// filled from saved settings and the command list and log are loaded.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Case-insensitive, so a group named "Gear" and one named "gear" share one collapsed state.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new(StringComparer.OrdinalIgnoreCase);
    // Editor state. -1 means "add a new phrase".
    private int _editingIndex = -1;
    private Dictionary<int, Guid> _rowLinkOwners;

    /// <summary>
    /// Expression-bodied, so ThemePalette.Bg is called on every read instead of being cached in a
    /// field.
    /// </summary>
    private static Brush Accent => ThemePalette.Bg(0xC0, 0x40, 0x00);
    private Services.Voice.VoiceSettings _settings;
    /// <summary>
    /// Debounce timer: a burst of changes becomes a single FlushSettings call after 700 ms.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    private CancellationTokenSource _downloadCts;
    private bool _capturingPtt;
    private DispatcherTimer _pttTimeout;
    /// <summary>
    /// Set on Loaded from Window.GetWindow, so it is null until the view is in a window.
    /// </summary>
    private Window _hostWindow;

    // Controls.
    private TextBlock _statusText;
    private Border _statusPill;
    private ProgressBar _levelBar;
    private Button _talkButton;
    private TextBlock _activeNote;
    private TextBox _txtNewPhrase;
    private StackPanel _commandsPanel;
    private ComboBox _cmbSort;
    private TextBox _txtFilter;
    private ComboBox _editGroup;
    private Border _editPanel;
    private TextBox _editPhrase;
    private TextBox _editAliases;
    private CheckBox _editEnabled;
    private StackPanel _editValuePanel;           // a command can SET a control value
    private ComboBox _editValueKind;
    private ComboBox _editValueRadio;
    private CheckBox _editValueDown;
    private CheckBox _editValueRelative;
    private TextBox _editValueCustom;
    private TextBox _editValueScale;
    private TextBox _editValueOffset;
    private TextBlock _editValueHint;
    private StackPanel _editValueDetentsRow;
    private TextBox _editValueDetents;
    private StackPanel _editValueReadFromRow;
    private TextBox _editValueReadFrom;

    // Command packs.
    private ComboBox _cmbPackCategory;
    private ComboBox _cmbPack;
    private Button _btnPackAction;
    private TextBlock _packDesc;
    private bool _packUiBusy;
    private const string PackValues = "values";
    private const string PackAutopilot = "autopilot";
    private const string PackSystems = "systems";
    private const string PackTacPad = "tacpad";
    private const string PackVr = "vrpanels";
    private const string PackDcsComms = "dcscomms";
    private const string PackF14Jester = "f14jester";
    private const string PackHueyCrew = "uh1hcrew";
    private bool _editValueLoading;
    private bool _editIsLinked;
    private TextBlock _editTitle;
    private TextBox _txtTest;
    private CheckBox _chkTestRun;
    private TextBlock _testResult;
    private ComboBox _cmbMic;
    private ComboBox _cmbMode;
    private TextBlock _pttLabel;
    private Button _btnSetPtt;
    private CheckBox _chkLatched;
    private StackPanel _pttRow;
    private StackPanel _wakeRow;
    private TextBox _txtWake;
    private CheckBox _chkAi;
    private ComboBox _cmbAiProvider;
    private TextBox _txtAiEndpoint;
    private TextBox _txtAiModel;
    private PasswordBox _pwdAiKey;
    private TextBlock _aiStatus;
    private ComboBox _cmbModel;
    private ComboBox _cmbLanguage;
    private TextBlock _langStatus;
    private Button _btnLangPack;
    private TextBlock _modelStatus;
    private Button _btnDownload;
    private Button _btnRemoveAll;
    private Button _btnCancelDownload;
    private ProgressBar _downloadBar;
    private Slider _sldThreshold;
    private Slider _sldPause;
    private Slider _sldSensitivity;
    private TextBlock _lblThreshold;
    private TextBlock _lblPause;
    private TextBlock _lblSensitivity;
    private CheckBox _chkSounds;
    private Slider _sldVolume;
    private StackPanel _logPanel;

    // Phrase dictation: its own capture, independent of the listener.
    private Services.Voice.VoiceAudioCapture _dictCapture;
    private DictTarget _dictTarget;
    private bool _dictBusy;
    private bool _dictTranscribing;
    private int _dictRun;
    private string _dictMicId;
    private string _dictMicName;

    private Button _btnSpeakPhrase;
    private Button _btnSpeakTest;
    private TextBlock _dictStatus;

    public VoiceConfigView(Guid profileId, Guid deviceId)
    {
        _profileId = profileId;
        _deviceId = deviceId;
        // Order matters here: BuildLayout must run before the load and refresh calls, because they
        // write into the control fields it creates.
        _storeId = ScopedIds.ForDevice(profileId, deviceId);
        List<Guid> chain;
        try { chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId); }
        catch { chain = new List<Guid> { profileId }; }
        // The chain's first entry is this profile, as the fallback list shows, so Skip(1) keeps
        // only ancestors. For a chain [P, A, B] and device d, this gives [ForDevice(A,d),
        // ForDevice(B,d)].
        _parentScopedIds = chain.Skip(1).Select(pid => ScopedIds.ForDevice(pid, deviceId)).ToArray();

        _settings = Services.Voice.VoiceSettingsStore.Load();
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _saveTimer.Tick += (_, _) => FlushSettings();

        SetResourceReference(BackgroundProperty, "App.SurfaceBrush");
        MinWidth = 1100;
        MinHeight = 600;

        // Content is assigned before loading, so the load and refresh calls run against controls
        // that already exist.
        Content = BuildLayout();
        LoadSettingsIntoControls();
        RefreshCommands();
        LoadRecentLog();
        RefreshStatus();
        _loading = false;

        // Runtime events are wired in Loaded rather than here so they pair with the removal in
        // Unloaded; while subscribed, the singleton's events hold references to this view's
        // handlers.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Services.Voice.VoiceRuntime.Instance.StateChanged += OnRuntimeState;
        Services.Voice.VoiceRuntime.Instance.Recognized += OnRuntimeRecognized;
        Services.Voice.VoiceRuntime.Instance.LevelChanged += OnRuntimeLevel;
        _hostWindow = Window.GetWindow(this);
        StartDictCapture();
        RefreshStatus();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Services.Voice.VoiceRuntime.Instance.StateChanged -= OnRuntimeState;
        Services.Voice.VoiceRuntime.Instance.Recognized -= OnRuntimeRecognized;
        Services.Voice.VoiceRuntime.Instance.LevelChanged -= OnRuntimeLevel;
        // Order of teardown: end any push-to-talk key capture and the dictation microphone first,
        // then force talking off, then save.
        StopPttCapture(null);
        StopDictCapture();
        // Never leave the voice PTT key held down.
        try { Services.Voice.VoiceRuntime.Instance.SetTalking(false); } catch { }
        // Saves only when a change is still waiting on the debounce timer.
        if (_saveTimer.IsEnabled) FlushSettings();
    }

    /// <summary>
    /// Each runtime handler queues its work with BeginInvoke, so whoever raises the event is not
    /// blocked and controls are only touched on the dispatcher thread.
    /// </summary>
    private void OnRuntimeState(Services.Voice.VoiceRuntime.VoiceState state, string text) =>
        Dispatcher.BeginInvoke(new Action(RefreshStatus));

    private void OnRuntimeRecognized(Services.Voice.VoiceRuntime.Recognition r) =>
        Dispatcher.BeginInvoke(new Action(() => AddLogRow(r, true)));

    /// <summary>
    /// Level updates use Background priority, so a fast stream of readings yields to input and
    /// rendering instead of flooding the queue.
    /// </summary>
    private void OnRuntimeLevel(double db) =>
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            // Clamped to the bar's -60..0 range: a reading of -75 dB shows as -60 and +3 dB shows
            // as 0.
            _levelBar.Value = Math.Clamp(db, _levelBar.Minimum, _levelBar.Maximum);
        }));

    // -- Layout ------------------------------------------------------------

    private UIElement BuildLayout()
    {
        // LastChildFill lets the undocked columns grid, added last, take all space left below the
        // top bar.
        var root = new DockPanel { LastChildFill = true, Margin = new Thickness(20) };

        // Top bar: title, status pill, level meter, Push to Talk.
        var topBar = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var backButton = MakeButton("← Back", false);
        // Navigation goes through the host window. If the view is hosted by anything other than
        // MainWindow, the cast yields null and the click does nothing.
        backButton.Click += (_, _) => (Window.GetWindow(this) as MainWindow)?.NavigateBack();
        backButton.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(backButton, 0);
        topBar.Children.Add(backButton);

        var titleCol = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titleCol.Children.Add(Text("Voice Commands", 22, FontWeights.SemiBold));
        titleCol.Children.Add(SecondaryText("Say a phrase, HangarControl runs whatever you bound to it. Everything runs on this PC, nothing is sent online."));
        _activeNote = SecondaryText("");
        _activeNote.Foreground = WarnAmber;
        _activeNote.Visibility = Visibility.Collapsed;
        titleCol.Children.Add(_activeNote);
        Grid.SetColumn(titleCol, 1);
        topBar.Children.Add(titleCol);

        var rightCol = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _statusPill = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 5, 12, 5),
            Background = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128)),
            VerticalAlignment = VerticalAlignment.Center
        };
        _statusText = Text("Voice is off", 12, FontWeights.SemiBold);
        _statusPill.Child = _statusText;
        rightCol.Children.Add(_statusPill);

        var meterCol = new StackPanel { Margin = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        meterCol.Children.Add(SecondaryText("Mic level"));
        // Input level is dBFS (0 dB = the mic's digital ceiling, -60 dB = effectively silence),
        // NOT a 0-100 percentage.
        _levelBar = new ProgressBar { Minimum = -60, Maximum = 0, Value = -60, Width = 140, Height = 8, Foreground = Accent };
        meterCol.Children.Add(_levelBar);
        rightCol.Children.Add(meterCol);

        _talkButton = MakeButton("Hold to talk", true);
        _talkButton.ToolTip = "Hold this with the mouse to talk, same as your push to talk button.";
        // Capturing the mouse means the button-up still reaches this button if the pointer slides
        // off it, so talking stops. Marking the event handled keeps the press from going on to a
        // normal button click.
        _talkButton.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _talkButton.CaptureMouse();
            Services.Voice.VoiceRuntime.Instance.SetTalking(true);
            e.Handled = true;
        };
        _talkButton.PreviewMouseLeftButtonUp += (_, e) =>
        {
            _talkButton.ReleaseMouseCapture();
            Services.Voice.VoiceRuntime.Instance.SetTalking(false);
            e.Handled = true;
        };
        // Covers losing capture without a button-up, for example when the window loses focus. It
        // also fires after ReleaseMouseCapture in the button-up handler, so SetTalking(false) can
        // run twice for one release.
        _talkButton.LostMouseCapture += (_, _) => Services.Voice.VoiceRuntime.Instance.SetTalking(false);
        rightCol.Children.Add(_talkButton);

        Grid.SetColumn(rightCol, 2);
        topBar.Children.Add(rightCol);

        DockPanel.SetDock(topBar, Dock.Top);
        root.Children.Add(topBar);

        // Two scrolling columns: commands, test and accuracy | listening, model, AI and log.
        var columns = new Grid();
        // A 3:2 star split with a fixed 16 px gutter. At the 1100 px minimum width, the 20 px root
        // margins leave 1060 px; minus the gutter that is 1044 px, so the left column gets about
        // 626 px and the right about 418 px.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

        var leftStack = new StackPanel();
        leftStack.Children.Add(BuildCommandsSection());
        leftStack.Children.Add(BuildTestSection());
        leftStack.Children.Add(BuildAccuracySection());
        // Each column scrolls on its own, so a long command list does not push the listening and
        // model settings out of view.
        var leftScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = leftStack
        };
        Grid.SetColumn(leftScroll, 0);
        columns.Children.Add(leftScroll);

        var rightStack = new StackPanel();
        rightStack.Children.Add(BuildListeningSection());
        rightStack.Children.Add(BuildModelSection());
        rightStack.Children.Add(BuildAiSection());
        rightStack.Children.Add(BuildLogSection());
        var rightScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = rightStack
        };
        Grid.SetColumn(rightScroll, 2);
        columns.Children.Add(rightScroll);

        // Added without a dock setting, so as the last child it fills everything under the top
        // bar.
        root.Children.Add(columns);
        return root;
    }
}
