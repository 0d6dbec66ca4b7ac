/*
 * Builds the right-click menu for one device button and keeps the button's border and tooltip in
 * step with its stored binding. BuildButtonContextMenu rebuilds the menu each time from four
 * sources: the name store, the binding store with inheritance, the active encoder list and the
 * binding clipboard. Most item handlers end by calling RefreshButtonBindingVisual so the button
 * reflects the new state. RefreshButtonBindingVisual first picks a base look: bound locally,
 * inherited, description-only, cleared over an inherited binding, or unbound. It then adds App
 * Hangar window-toggle claims and the button's name to the tooltip. IsEmpty and
 * BuildBindingTooltip decide what counts as a binding and how it is summarised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView
    {
        /// <summary>
        /// Reuses the button's existing ContextMenu, so btn.ContextMenu must already be set. The
        /// item list is cleared first because every call appends a full set of items, and without
        /// the clear repeated builds would stack duplicate entries.
        /// </summary>
        private void BuildButtonContextMenu(ToggleButton btn, int index)
        {
            btn.IsChecked = false;

            var ctx = btn.ContextMenu;
            ctx.Items.Clear();
            ctx.SnapsToDevicePixels = true;
            ctx.Background = ThemePalette.Bg(28, 28, 28);
            ctx.BorderBrush = ThemePalette.Line(64, 64, 64);
            ctx.BorderThickness = new Thickness(1);
            ctx.Padding = new Thickness(0);

            // Keyboard devices get no naming entries.
            if (!_isKeyboardDevice)
            {
                var hasName = InputNameStore.HasOwnButtonName(_nameKey, index);
                // An empty Guid means no profile is active. In that case only the shared-name
                // entries are offered, and they are labelled like per-button entries.
                var hasProfile = _profileId != Guid.Empty;

                // Profile-scoped entries are added before the shared ones, so they sit at the top
                // of the menu.
                if (hasProfile)
                {
                    var hasProfileName = InputNameStore.HasProfileButtonName(_profileId, _nameKey, index);
                    var nameForProfile = new MenuItem
                    {
                        Header = hasProfileName ? $"Rename {LabelForIndex(index)}..." : $"Name {LabelForIndex(index)}...",
                        ToolTip = "Name this button for this profile (and profiles that inherit from it), "
                                  + "for example GUNS here and SPEED BRAKE in another aircraft.",
                        Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
                    };
                    nameForProfile.Click += (_, __) => PromptRenameButtonForProfile(btn, index);
                    ctx.Items.Add(nameForProfile);

                    if (hasProfileName)
                    {
                        var clearProfile = new MenuItem
                        {
                            Header = "Clear name",
                            ToolTip = "Clears this profile's name. A shared name, if there is one, shows again.",
                            Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
                        };
                        clearProfile.Click += (_, __) =>
                        {
                            // Passing null as the name clears the profile's own name. The slot
                            // content and border are then redrawn so the shared name, if any,
                            // shows again.
                            InputNameStore.SetProfileButtonName(_profileId, _nameKey, _deviceName, _nameModelKey, index, null);
                            ApplyButtonSlotContent(btn, index);
                            RefreshButtonBindingVisual(btn, index);
                        };
                        ctx.Items.Add(clearProfile);
                    }
                }

                // The header depends on two flags. With a profile the entry reads "Name/Rename on
                // every profile...". Without one it reads like the profile entry, using
                // LabelForIndex for this button.
                var nameShared = new MenuItem
                {
                    Header = hasProfile
                        ? (hasName ? "Rename on every profile..." : "Name on every profile...")
                        : (hasName ? $"Rename {LabelForIndex(index)}..." : $"Name {LabelForIndex(index)}..."),
                    ToolTip = hasProfile ? "A shared name every profile shows unless it has a name of its own for this button." : null,
                    Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
                };
                nameShared.Click += (_, __) => PromptRenameButton(btn, index);
                ctx.Items.Add(nameShared);

                if (hasName)
                {
                    var clearShared = new MenuItem
                    {
                        Header = hasProfile ? "Clear shared name" : "Clear name",
                        Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
                    };
                    clearShared.Click += (_, __) =>
                    {
                        // Passing null clears the shared name, then the slot and border are
                        // redrawn.
                        InputNameStore.SetButtonName(_nameKey, _deviceName, _nameModelKey, index, null);
                        ApplyButtonSlotContent(btn, index);
                        RefreshButtonBindingVisual(btn, index);
                    };
                    ctx.Items.Add(clearShared);
                }

                // This separator closes the naming group. It is added even when the only entries
                // above it are the shared ones.
                ctx.Items.Add(new Separator { Background = ThemePalette.Bg(51, 51, 51) });
            }

            // Test is enabled whenever a binding resolves, locally or through inheritance.
            // TestButtonBinding still reports nothing to test unless that binding has a Short or
            // Release action.
            var testItem = new MenuItem
            {
                Header = "Test binding",
                Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false,
                IsEnabled = LoadBindingWithInheritance(index) != null
            };
            testItem.Click += (_, __) => TestButtonBinding(index);
            ctx.Items.Add(testItem);

            ctx.Items.Add(new Separator { Background = ThemePalette.Bg(51, 51, 51) });
            // GetButtonClearHeader supplies the header and ClearButtonSlotSmart does the clearing.
            // Afterwards only the border and tooltip are refreshed; the menu is not rebuilt here.
            var clearItem = new MenuItem
            {
                Header = GetButtonClearHeader(index),
                Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
            };
            clearItem.Click += (_, __) =>
            {
                ClearButtonSlotSmart(index);
                RefreshButtonBindingVisual(btn, index);
            };
            ctx.Items.Add(clearItem);

            ctx.Items.Add(new Separator { Background = ThemePalette.Bg(51, 51, 51) });
            // Buttons listed in _encoderButtonIndices get Configure and Remove entries for their
            // encoder. Every other button gets the set-up entry instead.
            if (_encoderButtonIndices.Contains(index))
            {
                UserEncoderDefinition? ownerEnc = null;
                // The first encoder whose CW, CCW or push button equals this index wins. If the
                // index is listed but no active encoder matches, no encoder entries are added and
                // only the separator above remains.
                foreach (var e in _activeEncoders)
                {
                    if (e.CwButton == index || e.CcwButton == index || e.PushButton == index)
                    {
                        ownerEnc = e;
                        break;
                    }
                }

                if (ownerEnc != null)
                {
                    var configItem = new MenuItem
                    {
                        Header = "Configure Encoder: " + ownerEnc.Label,
                        Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
                    };
                    configItem.Click += (_, __) =>
                    {
                        var dlg = new UserEncoderConfigDialog(ownerEnc)
                        {
                            Owner = Window.GetWindow(this)
                        };
                        if (dlg.ShowDialog() == true && dlg.Result != null)
                        {
                            // If the dialog changed the CW or CCW button, the registration under
                            // the old pair is dropped before saving. With an unchanged pair this
                            // step is skipped.
                            if (ownerEnc.CwButton != dlg.Result.CwButton || ownerEnc.CcwButton != dlg.Result.CcwButton)
                            {
                                HangarControl.Services.Input.EncoderManager.Instance.UnregisterEncoder(_deviceId.ToString(), ownerEnc.CwButton, ownerEnc.CcwButton);
                            }
                            SaveAndReloadEncoder(dlg.Result);
                        }
                    };
                    ctx.Items.Add(configItem);

                    var removeItem = new MenuItem
                    {
                        Header = "Remove from Encoder",
                        Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
                    };
                    removeItem.Click += (_, __) =>
                    {
                        // Library encoders are suppressed rather than removed. Both paths then
                        // unregister the same CW/CCW pair and reload the encoder display.
                        if (ownerEnc.IsFromLibrary)
                        {
                            // Can't delete from the library — suppress so it no longer claims these buttons.
                            _userEncoderStore.Suppress(_deviceId, ownerEnc.CwButton, ownerEnc.CcwButton);
                        }
                        else
                        {
                            _userEncoderStore.Remove(_deviceId, ownerEnc.CwButton, ownerEnc.CcwButton);
                        }
                        HangarControl.Services.Input.EncoderManager.Instance.UnregisterEncoder(_deviceId.ToString(), ownerEnc.CwButton, ownerEnc.CcwButton);
                        LoadAndDisplayEncoders();
                    };
                    ctx.Items.Add(removeItem);
                }
            }
            else
            {
                // The label is 1-based. Index 0 shows "CW = B1" and pre-fills the dialog with CW
                // button 1.
                var setupItem = new MenuItem
                {
                    Header = $"Set as Encoder (CW = B{index + 1})...",
                    Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
                };
                setupItem.Click += (_, __) =>
                {
                    var dlg = new UserEncoderConfigDialog(existing: null, preFillCwButtonLabel: index + 1)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (dlg.ShowDialog() == true && dlg.Result != null)
                    {
                        SaveAndReloadEncoder(dlg.Result);
                    }
                };
                ctx.Items.Add(setupItem);
            }

            ctx.Items.Add(new Separator { Background = ThemePalette.Bg(51, 51, 51) });
            // Copy takes the resolved binding, which may be inherited. Paste writes a clone into
            // this device's own store, so a pasted binding always becomes a local binding at this
            // index.
            var copyItem = new MenuItem
            {
                Header = "Copy binding",
                Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false,
                IsEnabled = LoadBindingWithInheritance(index) != null
            };
            copyItem.Click += (_, __) =>
            {
                Services.ControlBindings.ButtonBindingClipboard.Copy(LoadBindingWithInheritance(index));
            };
            ctx.Items.Add(copyItem);

            var pasteItem = new MenuItem
            {
                Header = "Paste binding",
                Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false,
                IsEnabled = Services.ControlBindings.ButtonBindingClipboard.HasBinding
            };
            pasteItem.Click += (_, __) =>
            {
                // CloneFor returns null when there is nothing usable to paste; then nothing is
                // saved and the visual stays as it was.
                var cloned = Services.ControlBindings.ButtonBindingClipboard.CloneFor(index);
                if (cloned != null)
                {
                    _bindingStore.Save(_storeDeviceId, cloned);
                    RefreshButtonBindingVisual(btn, index);
                }
            };
            ctx.Items.Add(pasteItem);

            // Name export and import are offered only for non-keyboard devices, matching the
            // naming entries at the top.
            if (!_isKeyboardDevice)
            {
                ctx.Items.Add(new Separator { Background = ThemePalette.Bg(51, 51, 51) });
                var exportItem = new MenuItem
                {
                    Header = "Export control names...",
                    Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
                };
                exportItem.Click += (_, __) => ExportControlNames();
                ctx.Items.Add(exportItem);

                var importItem = new MenuItem
                {
                    Header = "Import control names...",
                    Foreground = ThemePalette.Fg(220), Background = System.Windows.Media.Brushes.Transparent, Focusable = false
                };
                importItem.Click += (_, __) => ImportControlNames();
                ctx.Items.Add(importItem);
            }
        }

        // --- helpers
        /// <summary>
        /// True only when every gesture action, the Hold action, the top-level sequence and step
        /// lists, all per-gesture sequences, steps and toggle lists, and any conditional actions
        /// are empty. Description is not considered, so a description-only binding counts as empty
        /// here.
        /// </summary>
        internal static bool IsEmpty(ButtonBindingStore.ButtonBinding b)
        {
            // The four gesture actions are combined first; Hold is checked on its own line below.
            var all = IsEmptyAction(b.Short)
                   && IsEmptyAction(b.Long)
                   && IsEmptyAction(b.Release)
                   && IsEmptyAction(b.DoubleTap);
            var holdEmpty = IsEmptyAction(b.Hold);
            // The pattern "is not { Count: > 0 }" treats a null list and an empty list the same
            // way.
            var seqEmpty = b.Sequence is not { Count: > 0 };
            var stepEmpty = b.Step is not { Count: > 0 };
            var modesEmpty = b.ShortSequence is not { Count: > 0 } && b.LongSequence is not { Count: > 0 }
                          && b.DoubleTapSequence is not { Count: > 0 } && b.ReleaseSequence is not { Count: > 0 }
                          && b.HoldSequence is not { Count: > 0 };
            var modeStepsEmpty = b.ShortStep is not { Count: > 0 } && b.LongStep is not { Count: > 0 }
                              && b.DoubleTapStep is not { Count: > 0 } && b.ReleaseStep is not { Count: > 0 }
                              && b.HoldStep is not { Count: > 0 };
            var togglesEmpty = b.ShortToggleOnSeq is not { Count: > 0 } && b.ShortToggleOffSeq is not { Count: > 0 }
                            && b.LongToggleOnSeq is not { Count: > 0 } && b.LongToggleOffSeq is not { Count: > 0 }
                            && b.DoubleTapToggleOnSeq is not { Count: > 0 } && b.DoubleTapToggleOffSeq is not { Count: > 0 }
                            && b.ReleaseToggleOnSeq is not { Count: > 0 } && b.ReleaseToggleOffSeq is not { Count: > 0 }
                            && b.HoldToggleOnSeq is not { Count: > 0 } && b.HoldToggleOffSeq is not { Count: > 0 };
            var conditionalEmpty = true;
            // ConditionalActions is read by reflection on the runtime type. If the type has no
            // such property, or its value is null or not enumerable, conditional actions count as
            // empty.
            if (b.GetType().GetProperty("ConditionalActions")?.GetValue(b) is IEnumerable conditionalActions)
            {
                // Yielding a single item is enough to make the binding non-empty, even if that
                // item is null.
                foreach (var item in conditionalActions)
                {
                    conditionalEmpty = false;
                    break;
                }
            }
            return all && holdEmpty && seqEmpty && stepEmpty && modesEmpty && modeStepsEmpty && togglesEmpty && conditionalEmpty;
        }

        /// <summary>
        /// Returns true for a null binding and when Segments is missing or not enumerable. It
        /// returns false only when some segment has an Action that is a non-empty ActionSpec; null
        /// segments and segments without such an Action are skipped.
        /// </summary>
        private static bool IsAxisBindingEmpty(AxisBindingStore.AxisBinding? b)
        {
            if (b == null) return true;
            var segmentsProp = b.GetType().GetProperty("Segments");
            if (segmentsProp?.GetValue(b) is not IEnumerable segments) return true;
            foreach (var segment in segments)
            {
                if (segment == null) continue;
                var actionProp = segment.GetType().GetProperty("Action");
                if (actionProp?.GetValue(segment) is ButtonBindingStore.ActionSpec action && !IsEmptyAction(action))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each gesture is summarised by its mode. Mode 1 lists its sequence, mode 2 lists its
        /// steps, and any other mode shows the single action if it is non-empty. For example, Short
        /// in mode 0 with a key action plus Hold with HoldRepeatMs 100 gives two entries, the
        /// second headed "Hold (repeat every 100 ms):".
        /// </summary>
        private static string BuildBindingTooltip(ButtonBindingStore.ButtonBinding b)
        {
            var lines = new List<string>();
            if (b.ShortActionMode == 1)
            {
                AppendModeSummary(lines, "Short press", b.ShortSequence);
            }
            else if (b.ShortActionMode == 2)
            {
                AppendStepSummary(lines, "Short press", b.ShortStep);
            }
            else if (b.ShortActionMode == 3)
            {
                // Only Short has a toggle summary. Any other gesture with mode 3 falls through to
                // showing its single action.
                lines.Add("Short press: Toggle (ON/OFF)");
            }
            else if (!IsEmptyAction(b.Short))
            {
                lines.Add($"Short press:\n  {b.Short!.ToDisplay()}");
            }
            if (b.LongActionMode == 1)
            {
                AppendModeSummary(lines, "Long press", b.LongSequence);
            }
            else if (b.LongActionMode == 2)
            {
                AppendStepSummary(lines, "Long press", b.LongStep);
            }
            else if (!IsEmptyAction(b.Long))
            {
                lines.Add($"Long press:\n  {b.Long!.ToDisplay()}");
            }
            if (b.DoubleTapActionMode == 1)
            {
                AppendModeSummary(lines, "Double-tap", b.DoubleTapSequence);
            }
            else if (b.DoubleTapActionMode == 2)
            {
                AppendStepSummary(lines, "Double-tap", b.DoubleTapStep);
            }
            else if (!IsEmptyAction(b.DoubleTap))
            {
                lines.Add($"Double-tap:\n  {b.DoubleTap!.ToDisplay()}");
            }
            if (b.ReleaseActionMode == 1)
            {
                AppendModeSummary(lines, "On release", b.ReleaseSequence);
            }
            else if (b.ReleaseActionMode == 2)
            {
                AppendStepSummary(lines, "On release", b.ReleaseStep);
            }
            else if (!IsEmptyAction(b.Release))
            {
                lines.Add($"On release:\n  {b.Release!.ToDisplay()}");
            }
            if (b.HoldActionMode == 1)
            {
                AppendModeSummary(lines, "Hold", b.HoldSequence);
            }
            else if (b.HoldActionMode == 2)
            {
                AppendStepSummary(lines, "Hold", b.HoldStep);
            }
            else if (!IsEmptyAction(b.Hold))
            {
                lines.Add($"Hold (repeat every {b.HoldRepeatMs} ms):\n  {b.Hold!.ToDisplay()}");
            }
            // The top-level Sequence and Step lists are shown only when no gesture produced a
            // line. A binding with both kinds therefore shows only its gesture summaries.
            if (lines.Count == 0)
            {
                if (b.Sequence is { Count: > 0 } seq)
                {
                    var seqLines = new List<string>();
                    foreach (var step in seq)
                    {
                        // Null steps and empty actions are skipped. DelayMs is shown as a "+"
                        // offset before each remaining action.
                        if (step?.Action == null || IsEmptyAction(step.Action)) continue;
                        seqLines.Add($"  +{step.DelayMs} ms   {step.Action.ToDisplay()}");
                    }
                    if (seqLines.Count > 0)
                    {
                        lines.Add("Sequence:");
                        lines.AddRange(seqLines);
                    }
                }
                if (b.Step is { Count: > 0 } stepList)
                {
                    var stepLines = new List<string>();
                    // The counter advances only for non-empty actions, so numbering stays
                    // contiguous. For example, actions [A, empty, B] show as Step 1 and Step 2.
                    var i = 1;
                    foreach (var action in stepList)
                    {
                        if (IsEmptyAction(action)) continue;
                        stepLines.Add($"  Step {i++}:   {action.ToDisplay()}");
                    }
                    if (stepLines.Count > 0)
                    {
                        lines.Add("Step (cycles on each press):");
                        lines.AddRange(stepLines);
                    }
                }
            }
            // If nothing at all was summarised, the tooltip text is "Unbound".
            return lines.Count == 0 ? "Unbound" : string.Join("\n", lines);
        }

        private void RefreshButtonBindingVisual(ToggleButton btn, int index)
        {
            var raw = _bindingStore.Load(_storeDeviceId, index);
            // A stored binding flagged Cleared is an override. It counts as no local binding and
            // also hides any inherited binding.
            var isClearedOverride = raw?.Cleared == true;
            var local = isClearedOverride ? null : raw;
            var inheritedOnly = LoadInheritedBindingOnly(index);
            var isClearedHidingInherited = isClearedOverride && inheritedOnly != null;

            // The local binding wins. A cleared override yields null even when an inherited
            // binding exists; otherwise the inherited binding is used.
            var effective = local ?? (isClearedOverride ? null : inheritedOnly);
            var isInherited = local == null && effective != null;
            // IsEmpty ignores Description, so a binding with only a description lands in
            // hasDescOnly rather than hasAction.
            var hasAction = effective != null && !IsEmpty(effective);
            var hasDescOnly = !hasAction && effective != null
                           && !string.IsNullOrWhiteSpace(effective.Description);

            // Looks are chosen in a fixed priority: action, then description-only, then
            // cleared-hiding-inherited, then unbound. For example, a cleared override over an
            // inherited binding gets the dark red border and the "blocked" tooltip.
            if (hasAction)
            {
                if (isInherited)
                {
                    btn.BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xCC));
                    btn.BorderThickness = new Thickness(2);
                    var sourceTooltip = "[Inherited] " + BuildBindingTooltip(effective!);
                    if (!string.IsNullOrWhiteSpace(effective!.Description))
                        sourceTooltip = effective.Description + "\n\n" + sourceTooltip;
                    btn.ToolTip = sourceTooltip;
                }
                else
                {
                    // Theme resources are looked up at runtime, and a fixed brush is used if the
                    // key is missing.
                    btn.BorderBrush = TryFindResource("App.AccentBrush") as System.Windows.Media.Brush
                                   ?? System.Windows.Media.Brushes.LimeGreen;
                    btn.BorderThickness = new Thickness(2);
                    var tooltip = BuildBindingTooltip(effective!);
                    if (!string.IsNullOrWhiteSpace(effective!.Description))
                        tooltip = effective.Description + "\n\n" + tooltip;
                    btn.ToolTip = tooltip;
                }
            }
            else if (hasDescOnly)
            {
                btn.BorderBrush = TryFindResource("App.DescriptionOnlyBrush") as System.Windows.Media.Brush
                               ?? System.Windows.Media.Brushes.Gold;
                btn.BorderThickness = new Thickness(2);
                // The 30-second show duration lets longer tooltips stay readable.
                System.Windows.Controls.ToolTipService.SetShowDuration(btn, 30000);
                btn.ToolTip = "Sim-bound: " + effective!.Description;
            }
            else if (isClearedHidingInherited)
            {
                btn.BorderBrush = new SolidColorBrush(Color.FromRgb(0x7A, 0x3B, 0x3B));
                btn.BorderThickness = new Thickness(2);
                System.Windows.Controls.ToolTipService.SetShowDuration(btn, 30000);
                // The blocked tooltip still summarises the hidden inherited binding so the user
                // can see what is being suppressed.
                btn.ToolTip = "Inherited binding blocked in this profile.\n"
                            + "Right-click and choose Restore inherited binding to use it again.\n\n"
                            + "[Inherited] " + BuildBindingTooltip(inheritedOnly!);
            }
            else
            {
                btn.BorderBrush = TryFindResource("App.BorderBrush") as System.Windows.Media.Brush
                               ?? System.Windows.Media.Brushes.Gray;
                btn.BorderThickness = new Thickness(1);
                btn.ToolTip = "Unbound";
            }

            // App Hangar panels can claim a button as a window toggle; when the button is consumed,
            // its own binding does not fire, so flag it clearly.
            try
            {
                // Claims are applied after the base look. A consumed claim replaces the border and
                // prefixes the tooltip, while an unconsumed claim only appends to it. Any
                // exception here leaves the base look as set above.
                var claims = HangarControl.Services.GlobalInputRuntime.Instance.GetWindowToggleClaims(_deviceId, index);
                if (claims.Count > 0)
                {
                    var consumed = HangarControl.Services.GlobalInputRuntime.Instance.IsButtonConsumedByWindowToggle(_deviceId, index);
                    var names = string.Join("\n", claims);
                    if (consumed)
                    {
                        btn.BorderBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x4F, 0xC0)); // App Hangar purple
                        btn.BorderThickness = new Thickness(2);
                        System.Windows.Controls.ToolTipService.SetShowDuration(btn, 30000);
                        // When nothing is bound, the tooltip is replaced by the claim text instead
                        // of being prefixed.
                        btn.ToolTip = (hasAction || hasDescOnly)
                            ? "CLAIMED BY APP HANGAR — the binding below will not fire.\n" + names + "\n\n" + btn.ToolTip
                            : "Claimed by App Hangar.\n" + names;
                    }
                    else
                    {
                        System.Windows.Controls.ToolTipService.SetShowDuration(btn, 30000);
                        // ToolTip is an object, so it is turned into text here, and a null tooltip
                        // becomes an empty string.
                        btn.ToolTip = (btn.ToolTip?.ToString() ?? "") + "\n\nAlso used by App Hangar:\n" + names;
                    }
                }
            }
            catch { /* keep defaults */ }

            // The name is applied last, so it heads the tooltip in every case, including claimed
            // buttons.
            var name = ButtonNameFor(index);
            if (!string.IsNullOrWhiteSpace(name))
            {
                System.Windows.Controls.ToolTipService.SetShowDuration(btn, 30000);
                btn.ToolTip = name + "  (" + LabelForIndex(index) + ")\n\n" + btn.ToolTip;
            }
        }

        /// <summary>
        /// The twelve listed kinds, None included, return true. Any kind not listed returns false.
        /// </summary>
        private static bool IsConditionalOperationKind(ButtonBindingStore.ActionKind kind) => kind switch
        {
            ButtonBindingStore.ActionKind.None => true,
            ButtonBindingStore.ActionKind.Keyboard => true,
            ButtonBindingStore.ActionKind.SimConnect => true,
            ButtonBindingStore.ActionKind.XPlaneCommand => true,
            ButtonBindingStore.ActionKind.XPlaneDataRef => true,
            ButtonBindingStore.ActionKind.DcsCommand => true,
            ButtonBindingStore.ActionKind.SetFlag => true,
            ButtonBindingStore.ActionKind.ClearFlag => true,
            ButtonBindingStore.ActionKind.ToggleFlag => true,
            ButtonBindingStore.ActionKind.SetHcVar => true,
            ButtonBindingStore.ActionKind.IncrementHcVar => true,
            ButtonBindingStore.ActionKind.DecrementHcVar => true,
            _ => false,
        };
    }
}
