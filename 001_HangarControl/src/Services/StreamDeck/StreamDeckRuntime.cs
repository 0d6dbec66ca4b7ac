using HangarControl.Diagnostics.Interfaces;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.StreamDeck;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using OpenMacroBoard.SDK;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace HangarControl.Services.StreamDeck
{
    /// <summary>
    /// Runtime manager pro Stream Deck zařízení
    /// Zajišťuje načítání profilů, event dispatch a správu lifecycle
    /// </summary>
    public sealed class StreamDeckRuntime : IDisposable
    {
        /// <summary>
        /// Module id passed with every log entry from this class.
        /// </summary>
        private const string MODULE_ID = nameof(StreamDeckRuntime);

        private readonly ILogService? _logger;
        private readonly StreamDeckProvider _provider = new StreamDeckProvider();
        private readonly StreamDeckBindingsStore _store = new StreamDeckBindingsStore();
        private readonly object _gate = new();

        private Guid _profileId = Guid.Empty;
        private List<IDuplexDevice> _openDevices = new();
        private Dictionary<string, StreamDeckBindingsStore.ButtonConfig> _buttonConfigs = new();

        // Preview mode - šetří CPU při bindings auditu
        private bool _previewMode = false;
        
        // Conditional display refresh timer (throttled to 250ms)
        private System.Timers.Timer? _refreshTimer;

        /// <summary>
        /// Single shared instance; the private constructor keeps all device access behind one lock.
        /// </summary>
        public static StreamDeckRuntime Instance { get; } = new();

        private StreamDeckRuntime()
        {
            // The logger is taken once at construction and may be null, so every log call is
            // null-conditional.
            _logger = App.Logger;
            
            _logger?.LogVerbose(MODULE_ID, "SDRT-001", "StreamDeckRuntime initialized");
        }

        /// <summary>
        /// Spustí Stream Deck runtime v preview režimu (pouze desky)
        /// Akce z tlačítek nejsou spouštěny - šetří CPU při bindings auditu
        /// </summary>
        public void StartPreview(Guid profileId)
        {
            lock (_gate)
            {
                try
                {
                    // Kontrola, zda už neběží pro stejný profil
                    if (_previewMode && _profileId == profileId && _openDevices.Count > 0)
                    {
                        _logger?.LogVerbose(MODULE_ID, "SDRT-W001", "Already in preview mode for this profile");
                        return; // Už běží preview pro tento profil
                    }

                    _logger?.LogVerbose(MODULE_ID, "SDRT-100", $"Starting preview mode for profile {profileId}");
                    
                    // Zastavit běžící instanci
                    StopInternal();

                    // Nastavit preview režim
                    _previewMode = true;
                    // Same ordering rule as in StartForProfile: StopInternal clears these fields,
                    // so they are assigned after it.
                    _profileId = profileId;

                    // Otevřít zařízení v preview režimu
                    OpenDevicesForProfile(profileId, executeActions: false);
                    
                    _logger?.LogVerbose(MODULE_ID, "SDRT-101", $"Preview mode started with {_openDevices.Count} device(s)");
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "SDRT-E100", "Failed to start preview mode", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Spustí Stream Deck runtime pro daný profil (produkční režim)
        /// </summary>
        public void StartForProfile(Guid profileId)
        {
            lock (_gate)
            {
                try
                {
                    _logger?.LogVerbose(MODULE_ID, "SDRT-200", $"Starting for profile {profileId}");

                    // Check if there are any enabled devices
                    var state = _store.Load(profileId);
                    // A profile with no enabled devices blanks the decks and stops instead of
                    // opening nothing.
                    if (state.EnabledDevices.Count == 0)
                    {
                        _logger?.LogWarning(MODULE_ID, "SDRT-W200", $"Profile {profileId} has no enabled devices");
                        // StopAndClear takes the same lock again on this thread, which the
                        // reentrant lock allows.
                        StopAndClear();
                        return;
                    }

                    // Zastavit běžící instanci
                    StopInternal();

                    // Nastavit produkční režim
                    _previewMode = false;
                    // Mode and profile are set only after StopInternal, which resets them to false
                    // and Guid.Empty; OpenDevicesForProfile then saves through _profileId, so it
                    // must already hold the new id.
                    _profileId = profileId;

                    // Otevřít zařízení
                    OpenDevicesForProfile(profileId, executeActions: true);
                    
                    _logger?.LogVerbose(MODULE_ID, "SDRT-201", $"Started with {_openDevices.Count} device(s)");
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "SDRT-E200", "Failed to start StreamDeck runtime", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Otevře zařízení pro profil a nastaví handlery
        /// </summary>
        private void OpenDevicesForProfile(Guid profileId, bool executeActions)
        {
            // Load current page state
            var state = _store.Load(profileId);
            
            // Get current page or create default
            var currentPage = state.Pages.FirstOrDefault(p => p.Id == state.CurrentPageId);
            if (currentPage == null && state.Pages.Any())
            {
                currentPage = state.Pages[0];
                state.CurrentPageId = currentPage.Id;
                // Saves under _profileId, not the parameter, which is why callers assign
                // _profileId before calling this method.
                _store.Save(_profileId, state);
            }

            // Načíst tlačítkové konfigurace ze stránky
            if (currentPage != null)
            {
                // Keys are "deviceId:buttonIndex", compared ignoring case, matching the key built
                // from a press in OnButtonInput; two buttons with the same device and index on one
                // page make ToDictionary throw, and that exception leaves the Start methods after
                // logging.
                _buttonConfigs = currentPage.Buttons.ToDictionary(
                    b => $"{b.DeviceId}:{b.ButtonIndex}",
                    b => b,
                    StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                _buttonConfigs = new Dictionary<string, StreamDeckBindingsStore.ButtonConfig>(StringComparer.OrdinalIgnoreCase);
            }

            // Enumerace zařízení
            var allDescriptors = _provider.Enumerate().ToList();

            // Otevřít všechna zapnutá zařízení
            foreach (var deviceId in state.EnabledDevices)
            {
                var descriptor = allDescriptors.FirstOrDefault(d => 
                    string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase));
                
                // Enabled devices that are not currently connected are skipped without a log
                // entry.
                if (descriptor == null)
                {
                    continue;
                }

                var device = _provider.OpenDuplex(descriptor);
                if (device == null)
                {
                    _logger?.LogWarning(MODULE_ID, "SDRT-W201", 
                        "Failed to open device " + descriptor.Id);
                    continue;
                }

                _logger?.LogVerbose(MODULE_ID, "SDRT-202", 
                    "Opened device " + descriptor.DisplayName);

                // Nastavit event handler
                device.Input += OnButtonInput;

                // Spustit zařízení
                try
                {
                    device.Start();

                    // Nastavit výchozí jas
                    device.Send(new DeviceOutputCommand(
                        Control: "",
                        Value: 0,
                        Kind: "streamdeck.clear"
                    ));

                    // Malé zpoždění před nastavením jasu
                    System.Threading.Thread.Sleep(100);

                    // Nastavit jas až po vyčištění a malém zpoždění
                    device.Send(new DeviceOutputCommand(
                        Control: "brightness",
                        Value: state.DefaultBrightness,
                        Kind: "streamdeck.brightness"
                    ));

                    // Inicializovat displej tlačítek
                    InitializeDeviceButtons(device, state);

                    _openDevices.Add(device);
                }
                catch (Exception)
                {
                    // A device that fails to start or initialise is disposed and left out of
                    // _openDevices, so later stops and refreshes never touch it.
                    device.Dispose();
                }
            }

            // Pokud máme zařízení a máme akce spouštět, zkontrolovat, zda nějaké akce existují
            if (_openDevices.Count > 0 && executeActions)
            {
                // The refresh timer is started only in production mode and only when the current
                // page has a conditional button or a label containing "{", e.g. "ALT {ALTITUDE}".
                var hasActions = _buttonConfigs.Values.Any(b => b.StateMode == StreamDeckBindingsStore.StateMode.Conditional);
                var hasSimVars = _buttonConfigs.Values.Any(b => b.Display?.Label?.Contains("{") == true);
                
                // Spustit refresh timer pokud jsou nějaké conditional displeje nebo SimVary
                if (hasActions || hasSimVars)
                {
                    _refreshTimer?.Dispose();
                    // Ticks 250 ms after the previous tick has finished, from a thread pool thread,
                    // so ticks never overlap; each tick runs both refreshes.
                    var timer = new System.Timers.Timer(250); // 250ms throttle
                    timer.AutoReset = false;
                    timer.Elapsed += (_, _) => 
                    {
                        try
                        {
                            RefreshConditionalDisplays();
                            RefreshSimVarDisplays();
                        }
                        finally
                        {
                            try
                            {
                                timer.Start();
                            }
                            catch (ObjectDisposedException)
                            {
                                // Timer was released by a stop
                            }
                        }
                    };
                    _refreshTimer = timer;
                    _refreshTimer.Start();
                }
            }
        }

        /// <summary>
        /// Přepne na jiný profil (pokud je stejný, jen refresh)
        /// </summary>
        public void SwitchProfile(Guid profileId)
        {
            lock (_gate)
            {
                // The same profile with open devices is only redrawn, not reopened.
                if (_profileId == profileId && _openDevices.Count > 0)
                {
                    RefreshAllDisplays();
                    return;
                }

                StopInternal();
                // The lock is reentrant, so StartForProfile can take it again on this thread; its
                // own StopInternal then finds nothing left to release.
                StartForProfile(profileId);
            }
        }

        /// <summary>
        /// Přepne na konkrétní stránku v rámci profilu
        /// </summary>
        public void SwitchToPage(Guid profileId, string pageId)
        {
            lock (_gate)
            {
                // Calls for a profile other than the running one are ignored, including while
                // stopped, when _profileId is Guid.Empty.
                if (_profileId != profileId)
                {
                    return; // Jiný profil
                }

                var state = _store.Load(profileId);
                var targetPage = state.Pages.FirstOrDefault(p => p.Id == pageId);
                
                // An unknown page id leaves the current page and displays unchanged.
                if (targetPage == null)
                {
                    return;
                }

                // Update current page
                state.CurrentPageId = targetPage.Id;
                _store.Save(profileId, state);

                _buttonConfigs = targetPage.Buttons.ToDictionary(
                    b => $"{b.DeviceId}:{b.ButtonIndex}",
                    b => b,
                    StringComparer.OrdinalIgnoreCase);

                // Refresh all device displays
                foreach (var device in _openDevices)
                {
                    InitializeDeviceButtons(device, state);
                }
            }
        }

        /// <summary>
        /// Navigate to next page in profile
        /// </summary>
        public void NavigateToNextPage(Guid profileId)
        {
            lock (_gate)
            {
                if (_profileId != profileId)
                {
                    return;
                }

                var state = _store.Load(profileId);
                if (state.Pages.Count == 0) return;

                int currentIndex = state.Pages.FindIndex(p => p.Id == state.CurrentPageId);
                // A current page id not found among the pages counts as index 0, so Next goes to
                // index 1 and Previous to the last page.
                if (currentIndex < 0) currentIndex = 0;

                // Card deck: wrap to first page after last
                int nextIndex = (currentIndex + 1) % state.Pages.Count;
                var nextPage = state.Pages[nextIndex];
                
                // Runs inside this method's lock; reentrancy lets SwitchToPage take the same lock
                // again.
                SwitchToPage(profileId, nextPage.Id);
            }
        }

        /// <summary>
        /// Navigate to previous page in profile
        /// </summary>
        public void NavigateToPreviousPage(Guid profileId)
        {
            lock (_gate)
            {
                if (_profileId != profileId)
                {
                    return;
                }

                var state = _store.Load(profileId);
                if (state.Pages.Count == 0) return;

                int currentIndex = state.Pages.FindIndex(p => p.Id == state.CurrentPageId);
                if (currentIndex < 0) currentIndex = 0;

                // Card deck: wrap to last page before first
                int prevIndex = currentIndex - 1;
                // Wraps at the start, e.g. with 3 pages index 0 goes to 3 - 1 = 2.
                if (prevIndex < 0)
                {
                    prevIndex = state.Pages.Count - 1;
                }
                
                var prevPage = state.Pages[prevIndex];
                
                SwitchToPage(profileId, prevPage.Id);
            }
        }

        /// <summary>
        /// Zastaví runtime
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                try
                {
                    _logger?.LogVerbose(MODULE_ID, "SDRT-300", "Stopping StreamDeck runtime");
                    StopInternal();
                    _logger?.LogVerbose(MODULE_ID, "SDRT-301", "StreamDeck runtime stopped");
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "SDRT-E300", "Error stopping runtime", ex);
                }
            }
        }

        /// <summary>
        /// Zastaví runtime a vyčistí všechny desky na černo (idle mode)
        /// </summary>
        public void StopAndClear()
        {
            lock (_gate)
            {
                // Vyčistit všechna tlačítka před odpojením
                foreach (var device in _openDevices)
                {
                    try
                    {
                        device.Send(new DeviceOutputCommand(
                            Control: "",
                            Value: 0,
                            Kind: "streamdeck.clear"
                        ));
                    }
                    catch (Exception)
                    {
                        // Ignorujeme chyby při vyčišťování
                    }
                }
                
                StopInternal();
            }
        }

        private void StopInternal()
        {
            try
            {
                // Zastavit refresh timer
                _refreshTimer?.Stop();
                _refreshTimer?.Dispose();
                _refreshTimer = null;
                
                foreach (var device in _openDevices)
                {
                    try
                    {
                        // The input handler is detached before Stop and Dispose so a late press is
                        // not dispatched to a device being released.
                        device.Input -= OnButtonInput;
                        device.Stop();
                        device.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // A failing device is logged and the loop continues, so the remaining
                        // devices are still released.
                        _logger?.LogWarning(MODULE_ID, "SDRT-W301", 
                            "Error disposing device: " + ex.Message, ex);
                    }
                }

                _openDevices.Clear();
                _buttonConfigs.Clear();
                // After this, SwitchProfile and StartPreview no longer treat any profile as
                // running, and SwitchToPage and page navigation ignore calls until a start.
                _profileId = Guid.Empty;
                _previewMode = false;
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "SDRT-E301", "Error in StopInternal", ex);
            }
        }

        /// <summary>
        /// Inicializuje tlačítka na desce podle nastavení
        /// </summary>
        private void InitializeDeviceButtons(IDuplexDevice device, StreamDeckBindingsStore.State state)
        {
            // A missing current page draws nothing; keys keep whatever image they had.
            var currentPage = state.Pages.FirstOrDefault(p => p.Id == state.CurrentPageId);
            var buttons = currentPage?.Buttons ?? new List<StreamDeckBindingsStore.ButtonConfig>();

            foreach (var buttonConfig in buttons.Where(b => 
                string.Equals(b.DeviceId, device.Descriptor.Id, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                UpdateButtonDisplayInternal(device, buttonConfig);
            }
        }

        /// <summary>
        /// Event handler pro stisk tlačítka
        /// </summary>
        private void OnButtonInput(object? sender, DeviceInputEvent e)
        {
            if (sender is not IDuplexDevice device)
            {
                return;
            }

            // Filtrujeme pouze Stream Deck tlačítkové události
            if (e.Kind != "streamdeck.button")
            {
                return;
            }

            // Pouze při stisknutí (ne uvolnění)
            if (e.Value <= 0)
            {
                return;
            }

            // V preview režimu ignoruj stisky tlačítek
            if (_previewMode)
            {
                return;
            }

            // e.Control must be the same text as ButtonIndex.ToString() for the lookup to find a
            // configuration.
            var key = device.Descriptor.Id + ":" + e.Control;

            lock (_gate)
            {
                if (!_buttonConfigs.TryGetValue(key, out var config))
                {
                    return;
                }

                // Handle manual toggle - changes visual state
                if (config.StateMode == StreamDeckBindingsStore.StateMode.ManualToggle)
                {
                    // Toggle the state
                    config.ManualToggleState = !config.ManualToggleState;
                    
                    // Save state to disk
                    var state = _store.Load(_profileId);
                    var page = state.Pages.FirstOrDefault(p => p.Id == state.CurrentPageId);
                    if (page != null)
                    {
                        var saveConfig = page.Buttons.FirstOrDefault(b => 
                            string.Equals(b.DeviceId, config.DeviceId, StringComparison.OrdinalIgnoreCase) &&
                            b.ButtonIndex == config.ButtonIndex);
                        if (saveConfig != null)
                        {
                            // The flipped value is written into a freshly loaded state and saved,
                            // so it persists when the profile is loaded again.
                            saveConfig.ManualToggleState = config.ManualToggleState;
                            _store.Save(_profileId, state);
                        }
                    }
                    
                    // Update button display with new state
                    UpdateButtonDisplayInternal(device, config);
                }

                // Spustit akci pouze pokud je nastavena
                if (config.Action == null)
                {
                    return;
                }

                // Akce spouštět pouze pokud služba běží
                if (!ServiceGate.IsRunning)
                {
                    return;
                }

                // Spustit akci z tlačítka
                try
                {
                    ActionExecutor.Execute(config.Action);
                }
                catch (Exception ex)
                {
                    // Chyba akce se zaloguje, stisk jinak nic neudělá
                    _logger?.LogWarning(MODULE_ID, "SDRT-W400", 
                        "Button action failed for " + key + ": " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Aktualizuje zobrazení jednoho tlačítka
        /// </summary>
        public void UpdateButtonDisplay(string deviceId, int buttonIndex)
        {
            lock (_gate)
            {
                var state = _store.Load(_profileId);
                var device = _openDevices.FirstOrDefault(d => 
                    string.Equals(d.Descriptor.Id, deviceId, StringComparison.OrdinalIgnoreCase));
                
                if (device == null)
                {
                    return;
                }

                var currentPage = state.Pages.FirstOrDefault(p => p.Id == state.CurrentPageId);
                var config = currentPage?.Buttons.FirstOrDefault(b => 
                    string.Equals(b.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) &&
                    b.ButtonIndex == buttonIndex);

                // A button with no stored configuration is dropped from the cache and only its own
                // key is cleared.
                if (config == null)
                {
                    // Vyčistit tlačítko pokud nemá konfiguraci
                    var keyAddress = $"{deviceId}:{buttonIndex}";
                    _buttonConfigs.Remove(keyAddress);
                    
                    device.Send(new DeviceOutputCommand(
                        Control: buttonIndex.ToString(),
                        Value: 0,
                        Kind: "streamdeck.clear"
                    ));
                    return;
                }

                var key = $"{deviceId}:{buttonIndex}";
                // The cache entry is replaced with the freshly loaded configuration so later
                // presses and refreshes use it.
                _buttonConfigs[key] = config;
                UpdateButtonDisplayInternal(device, config);
            }
        }

        /// <summary>
        /// Interní metoda pro aktualizaci displeje tlačítka
        /// </summary>
        private void UpdateButtonDisplayInternal(IDuplexDevice device, StreamDeckBindingsStore.ButtonConfig config)
        {
            try
            {
                // Detekce velikosti tlačítek pro specifickou desku
                var keySize = GetDeviceKeySize(device);
                
                // Select display based on state mode
                var display = config.Display;
                bool manualStateOn = false;
                byte[] imageData;
                
                // Handle different state modes
                switch (config.StateMode)
                {
                    case StreamDeckBindingsStore.StateMode.ManualToggle:
                        // Manual toggle - use stored state
                        manualStateOn = config.ManualToggleState;
                        break;
                        
                    case StreamDeckBindingsStore.StateMode.Conditional:
                        // Evaluate conditions to find matching display
                        if (config.ConditionalDisplays != null && config.ConditionalDisplays.Count > 0)
                        {
                            foreach (var conditionalDisplay in config.ConditionalDisplays)
                            {
                                if (conditionalDisplay.Condition != null)
                                {
                                    // The first condition that evaluates true wins; its display
                                    // replaces the base one unless it is null, and the state
                                    // indicator is shown.
                                    if (EvaluateCondition(conditionalDisplay.Condition))
                                    {
                                        display = conditionalDisplay.Display ?? display;
                                        manualStateOn = true; // Enable state indicator for active condition
                                        break; // First match wins
                                    }
                                }
                            }
                        }
                        // No condition matched - use base display without state indicator
                        break;
                        
                    case StreamDeckBindingsStore.StateMode.Static:
                    default:
                        // Static - never show state indicator
                        manualStateOn = false;
                        break;
                }
                
                // The icon path needs both a library icon id and render options; without either,
                // the whole button is drawn by ButtonImageRenderer.
                if (!string.IsNullOrEmpty(display?.LibraryIconId) && display.IconRenderOptions != null)
                {
                    // Apply state to icon render options
                    var renderOptions = new IconRenderOptions
                    {
                        Size = keySize,
                        BackgroundColor = display.BackgroundColor ?? "#1a1a1a",
                        IconColor = display.TextColor ?? "#ffffff",
                        ShowStateIndicator = manualStateOn,
                        StateColor = display.IconRenderOptions.StateColor,
                        IndicatorPosition = display.IconRenderOptions.IndicatorPosition,
                        LabelOverlay = null, // Label vykreslíme pomocí DrawString níže
                        LabelColor = display.TextColor ?? "#ffffff"
                    };

                    var renderedPng = IconLibrary.Instance.RenderIcon(display.LibraryIconId, renderOptions);
                    imageData = ConvertPngToBgr24(renderedPng, keySize, keySize);
                    
                    // Pokud máme label, překreslit s textem
                    if (!string.IsNullOrWhiteSpace(display.Label))
                    {
                        // The label is drawn here instead of through LabelOverlay, which is set to
                        // null above.
                        imageData = OverlayMultiLineText(imageData, keySize, keySize, 
                            display.Label, display.TextColor ?? "#ffffff", 
                            display.FontSize, display.Bold, display.TextPosition ?? "Center");
                    }
                }
                else
                {
                    // Standardní rendering s displayConfig
                    imageData = ButtonImageRenderer.RenderButton(
                        keySize, keySize, display);
                }

                var options = new Dictionary<string, object>
                {
                    ["imageData"] = imageData
                };

                device.Send(new DeviceOutputCommand(
                    Control: config.ButtonIndex.ToString(),
                    Value: 0,
                    Kind: "streamdeck.image",
                    Meta: options
                ));
            }
            catch (Exception)
            {
                // Tichý fail pokud nelze renderovat
            }
        }

        /// <summary>
        /// Překreslí text na BGR24 obrázek pomocí System.Drawing
        /// </summary>
        private byte[] OverlayMultiLineText(byte[] bgrData, int width, int height, 
            string text, string textColorHex, int fontSize, bool bold, string position)
        {
            try
            {
                using var bitmap = new System.Drawing.Bitmap(width, height, PixelFormat.Format24bppRgb);
                var rect = new Rectangle(0, 0, width, height);
                // The single bulk copy assumes bgrData is width*height*3 bytes laid out at the
                // bitmap stride; at 72 px a row is 72*3 = 216 bytes, already a multiple of 4, so
                // rows need no padding.
                var bitmapData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, bitmap.PixelFormat);
                
                Marshal.Copy(bgrData, 0, bitmapData.Scan0, bgrData.Length);
                bitmap.UnlockBits(bitmapData);
                
                using var graphics = Graphics.FromImage(bitmap);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                
                // Parse text barva
                var textColor = ParseColor(textColorHex);
                
                // Vytvoř font
                var fontStyle = bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;
                using var font = new System.Drawing.Font("Segoe UI", fontSize, fontStyle, System.Drawing.GraphicsUnit.Pixel);
                using var brush = new System.Drawing.SolidBrush(textColor);
                
                // Rozděl na řádky podle \n
                var lines = text.Split('\n').Select(line => line.Trim()).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
                // Empty and whitespace-only lines are dropped; when none remain, the input image
                // is returned unchanged.
                if (lines.Length == 0)
                {
                    return bgrData;
                }
                
                // Lines are spaced at 60% of the measured font height, tighter than the font's own
                // line height.
                var lineHeight = graphics.MeasureString("Mg", font).Height * 0.6f;
                
                // Parse position (může být číslo nebo "Top", "Center", "Bottom")
                float startY;
                // A numeric position is a percent of the key height: "50" on a 72 px key starts
                // text at y = 36; parsing follows the current culture.
                if (double.TryParse(position, out double posPercent))
                {
                    startY = height * ((float)posPercent / 100f);
                }
                else
                {
                    // Named positions on a 72 px key start at 32.4 (top), 54 (bottom) and 39.6 for
                    // anything else.
                    startY = position.ToLower() switch
                    {
                        "top" => height * 0.45f,
                        "bottom" => height * 0.75f,
                        _ => height * 0.55f,  // Center default
                    };
                }
                
                // String format vodorovně na střed
                using var stringFormat = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Near,
                    Trimming = System.Drawing.StringTrimming.EllipsisWord
                };
                
                // Vykreslit každý řádek zvlášť
                for (int i = 0; i < lines.Length; i++)
                {
                    var lineY = startY + (i * lineHeight);
                    // Each line box is inset 6 px on both sides, so on a 72 px key text gets 60 px
                    // of width and is cut at a word with an ellipsis.
                    var lineRect = new System.Drawing.RectangleF(6, lineY, width - 12, lineHeight + 6);
                    
                    // Vykreslit text (barevný)
                    graphics.DrawString(lines[i], font, brush, lineRect, stringFormat);
                }
                
                return ButtonImageRenderer.ConvertToBgr24(bitmap);
            }
            catch (Exception)
            {
                return bgrData;
            }
        }

        /// <summary>
        /// Parse barvy z hex stringu (#RRGGBB nebo název barvy)
        /// </summary>
        private System.Drawing.Color ParseColor(string colorHex)
        {
            if (string.IsNullOrWhiteSpace(colorHex))
            {
                return System.Drawing.Color.White;
            }

            try
            {
                // Only the exact "#RRGGBB" form is parsed as hex, e.g. "#FF8000" gives 255, 128,
                // 0; every other string goes to Color.FromName, and unknown names and invalid hex
                // digits fall back to White.
                if (colorHex.StartsWith("#") && colorHex.Length == 7)
                {
                    // #RRGGBB format
                    int r = Convert.ToInt32(colorHex.Substring(1, 2), 16);
                    int g = Convert.ToInt32(colorHex.Substring(3, 2), 16);
                    int b = Convert.ToInt32(colorHex.Substring(5, 2), 16);
                    return System.Drawing.Color.FromArgb(r, g, b);
                }
                else
                {
                    // Název barvy (e.g., "White", "Red")
                    var named = System.Drawing.Color.FromName(colorHex);
                    return named.IsKnownColor ? named : System.Drawing.Color.White;
                }
            }
            catch
            {
                return System.Drawing.Color.White;
            }
        }

        /// <summary>
        /// Převede PNG data na BGR24 pro Stream Deck
        /// </summary>
        private byte[] ConvertPngToBgr24(byte[] pngData, int width, int height)
        {
            using var ms = new MemoryStream(pngData);
            using var bmp = new Bitmap(ms);
            
            // Resize pokud je potřeba
            using var resized = bmp.Width == width && bmp.Height == height
                ? bmp
                : new Bitmap(width, height);

            if (bmp.Width != width || bmp.Height != height)
            {
                using var g = Graphics.FromImage(resized);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, 0, 0, width, height);
            }

            return ButtonImageRenderer.ConvertToBgr24(resized);
        }

        /// <summary>
        /// Detekuje velikost tlačítek pro zařízení
        /// </summary>
        private int GetDeviceKeySize(IDuplexDevice device)
        {
            // Zjistit velikost tlačítek z připojené desky
            try
            {
                // Použijeme reflection pro přístup k _board
                var boardField = device.GetType().GetField("_board", 
                    System.Reflection.BindingFlags.NonPublic | 
                    System.Reflection.BindingFlags.Instance);
                
                if (boardField != null)
                {
                    var board = boardField.GetValue(device) as IMacroBoard;
                    if (board != null)
                    {
                        return board.Keys.KeySize;
                    }
                }
            }
            catch (Exception)
            {
                // Tichý fail
            }
            
            // Default pro Stream Deck Classic
            return 72;
        }

        /// <summary>
        /// Osvěží všechny displeje s aktuálními stavy
        /// </summary>
        public void RefreshAllDisplays()
        {
            lock (_gate)
            {
                foreach (var device in _openDevices)
                {
                    // Reloads the stored state once for every open device.
                    foreach (var buttonConfig in _store.Load(_profileId).Buttons.Where(b => 
                        string.Equals(b.DeviceId, device.Descriptor.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        UpdateButtonDisplayInternal(device, buttonConfig);
                    }
                }
            }
        }

        /// <summary>
        /// Throttled refresh pro conditional displeje (250ms)
        /// Vyhodnotí podmínky a aktualizuje jen tlačítka s conditional state
        /// </summary>
        private void RefreshConditionalDisplays()
        {
            // Runs on a timer pool thread; the lock keeps it off the device list while a start,
            // stop or page switch is replacing it, and after a stop it finds no open devices.
            lock (_gate)
            {
                foreach (var device in _openDevices)
                {
                    var deviceId = device.Descriptor.Id;
                    
                    // Pouze tlačítka s conditional state mode
                    var conditionalButtons = _buttonConfigs.Values
                        .Where(b => 
                            b.StateMode == StreamDeckBindingsStore.StateMode.Conditional &&
                            string.Equals(b.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    foreach (var buttonConfig in conditionalButtons)
                    {
                        try
                        {
                            // Re-render with current condition evaluation
                            UpdateButtonDisplayInternal(device, buttonConfig);
                        }
                        catch (Exception)
                        {
                            // Ignore errors during refresh
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throttled refresh pro SimVary displeje (250ms)
        /// Aktualizuje všechny tlačítka s {VARIABLE} placeholders
        /// </summary>
        private async void RefreshSimVarDisplays()
        {
            // Nothing is requested or redrawn while SimConnect is disconnected.
            if (!SimConnectService.Instance.IsConnected)
            {
                return;
            }

            var simVarReader = SimConnectService.Instance.SimVarReader;

            // Request update from SimConnect (async)
            try
            {
                // The request and the 50 ms pause happen before taking the lock, because an await
                // cannot sit inside a lock body and the lock stays free for presses meanwhile.
                await simVarReader.RequestUpdateAllAsync();
                
                // Wait a bit for SimConnect to process events
                await Task.Delay(50);
            }
            catch (Exception)
            {
                // A failed update request skips this tick; the next timer tick tries again.
                return; // Ignore errors during update
            }

            lock (_gate)
            {
                // Najít tlačítka která používají SimVary (label obsahuje {)
                var simVarButtons = _buttonConfigs.Values
                    .Where(b => b.Display?.Label?.Contains("{") == true)
                    .ToList();

                if (simVarButtons.Count == 0)
                {
                    return;
                }

                foreach (var buttonConfig in simVarButtons)
                {
                    try
                    {
                        // Najdi device
                        var device = _openDevices.FirstOrDefault(d => 
                            string.Equals(d.Descriptor.Id, buttonConfig.DeviceId, StringComparison.OrdinalIgnoreCase));

                        if (device != null)
                        {
                            // Re-render tlačítko s aktuálními SimVary
                            UpdateButtonDisplayInternal(device, buttonConfig);
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore errors during refresh
                    }
                }
            }
        }

        /// <summary>
        /// Vyhodnotí podmínku
        /// </summary>
        private bool EvaluateCondition(ButtonBindingStore.ConditionSpec condition)
        {
            try
            {
                // Check LVar condition
                if (condition.LVar != null && !string.IsNullOrWhiteSpace(condition.LVar.Name))
                {
                    return EvaluateLVarCondition(condition.LVar);
                }
                
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Vyhodnotí LVar podmínku
        /// </summary>
        private bool EvaluateLVarCondition(ButtonBindingStore.ConditionSpec.LVarTest lvarTest)
        {
            try
            {
                // Použít BridgeService pro čtení LVar
                using var bridgeLease = BridgeService.AcquireLease();
                // Blocks the calling thread for at most 150 ms; when the read has not finished by
                // then, the condition counts as false rather than waiting longer.
                var readTask = bridgeLease.GetAsync(lvarTest.Name, 100);
                if (!readTask.Wait(150))
                {
                    return false;
                }
                
                double currentValue = readTask.Result;
                
                // Porovnat podle operátoru
                return lvarTest.Op switch
                {
                    ButtonBindingStore.ConditionSpec.CompareOp.Eq => Math.Abs(currentValue - lvarTest.Value) < 0.001,
                    ButtonBindingStore.ConditionSpec.CompareOp.Ne => Math.Abs(currentValue - lvarTest.Value) >= 0.001,
                    ButtonBindingStore.ConditionSpec.CompareOp.Gt => currentValue > lvarTest.Value,
                    ButtonBindingStore.ConditionSpec.CompareOp.Lt => currentValue < lvarTest.Value,
                    ButtonBindingStore.ConditionSpec.CompareOp.Ge => currentValue >= lvarTest.Value,
                    ButtonBindingStore.ConditionSpec.CompareOp.Le => currentValue <= lvarTest.Value,
                    _ => false
                };
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Dispose stops the runtime without blanking the decks; StopAndClear is the path that
            // clears them.
            Stop();
        }
    }
}
