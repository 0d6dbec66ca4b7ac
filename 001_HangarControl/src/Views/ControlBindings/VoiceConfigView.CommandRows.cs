/*
 * Builds the rows of the voice command list and handles what each row's buttons do: grouping,
 * adding, editing, deleting, binding and test-firing a command. Every change is written to this
 * profile's own store under _storeId, and reads go through ResolveEffective on _profileId and
 * _deviceId, so commands handed down from parent profiles show and act like local ones. Parent
 * lookups walk _parentScopedIds in order and stop at the first profile holding the index. The edit
 * panel's state hangs on _editingIndex: OpenEdit sets it, SaveEdit refuses anything at or below
 * zero, and CloseEdit puts it back to -1. Most handlers finish with RefreshCommands, and the ones
 * that change commands also call ReloadRuntime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Voice;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// The Voice Commands tab on a control -- where you turn a spoken phrase into
    /// something your panel does.
    /// </summary>
    public sealed partial class VoiceConfigView : UserControl
    {
        private void DeleteGroupUi(string name, int count)
        {
            // The wording follows the count: 0 leaves off the note, 1 reads "The 1 command in it
            // stays", and 3 reads "The 3 commands in it stay".
            var question = count != 0
                ? $"Delete the group \"{name}\"? The {count} command{(count == 1 ? "" : "s")} in it {(count == 1 ? "stays" : "stay")}, just not in a group."
                : $"Delete the group \"{name}\"?";
            // Any answer but Yes, closing the box included, returns before the store is touched.
            if (CustomMessageBox.Show(Window.GetWindow(this), question, "Voice Commands",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            VoiceCommandStore.DeleteGroup(_storeId, name);
            // The name is dropped from the collapsed set before the refresh, so a removed group's
            // collapsed state doesn't carry over to a later group of the same name.
            _collapsedGroups.Remove(name);
            RefreshCommands();
        }

        /// <summary>
        /// The group picker opens on the Group button, where your eye already is.
        /// Existing groups first so reusing one is one click; "No group" takes it
        /// back out. Nothing more complicated than that -- no rename, no colour.
        /// </summary>
        private void ShowGroupMenu(Button anchor, Row row)
        {
            var current = VoiceCommandStore.GroupOf(row.Command);
            var menu = new ContextMenu();

            // Each known group becomes a checkable item, and the one matching the command's
            // current group, ignoring case, shows ticked.
            foreach (var g in AllGroups())
            {
                var name = g;
                var item = new MenuItem { Header = name, IsCheckable = true,
                    IsChecked = name.Equals(current, StringComparison.OrdinalIgnoreCase) };
                item.Click += (_, __) => SetGroup(row, name);
                menu.Items.Add(item);
            }
            // The separator goes in only when at least one group was listed, so an empty menu
            // doesn't open on a divider.
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());

            // GroupOf gives an empty string for an ungrouped command, and passing "" to SetGroup
            // takes the command out of its group.
            var none = new MenuItem { Header = "No group", IsCheckable = true, IsChecked = current.Length == 0 };
            none.Click += (_, __) => SetGroup(row, "");
            menu.Items.Add(none);

            var add = new MenuItem { Header = "New group…" };
            add.Click += (_, __) =>
            {
                // A null name leaves the command in the group it was already in.
                var name = NewGroup();
                if (name != null) SetGroup(row, name);
            };
            menu.Items.Add(add);

            // The menu is placed directly below the Group button, not at the mouse pointer.
            menu.PlacementTarget = anchor;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>Groups are only ever a label, so moving a command is just that.</summary>
        private void SetGroup(Row row, string group)
        {
            // The change goes onto a clone, so row.Command is left as it is until the refresh
            // rebuilds the rows. Cleared is reset so the upserted copy counts as a live command
            // here, even if this profile had turned it off.
            var clone = row.Command.Clone();
            clone.Group = group;
            clone.Cleared = false;
            VoiceCommandStore.Upsert(_storeId, clone);
            // Only a non-empty name is registered with EnsureGroup, because "" means no group.
            if (group.Length > 0) EnsureGroup(group);
            RefreshCommands();
        }

        /// <summary>The filter box narrows on phrase, alias and group name.</summary>
        private static bool Matches(VoiceCommandStore.VoiceCommand c, string filter) =>
            c.Phrase.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || c.Aliases.Any(a => a.Contains(filter, StringComparison.OrdinalIgnoreCase))
            || VoiceCommandStore.GroupOf(c).Contains(filter, StringComparison.OrdinalIgnoreCase);

        // ════════════════════════════════════════════════════════════════
        //  The phrase list
        // ════════════════════════════════════════════════════════════════
        private UIElement BuildCommandRow(Row row)
        {
            var c = row.Command;

            // The star column holds the text and the auto column holds the buttons, so a long
            // summary wraps instead of pushing the buttons off the card.
            var card = new Grid();
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            var title = Text("\"" + c.Phrase + "\"", 15, FontWeights.SemiBold);
            // A disabled command gets a dimmed title as well as the amber "disabled" tag added
            // below.
            if (!c.Enabled) title.Opacity = 0.5;
            titleRow.Children.Add(title);

            if (row.InheritedHere)
            {
                var tag = Text("  inherited", 11, FontWeights.SemiBold);
                tag.Foreground = InheritBlue;
                tag.VerticalAlignment = VerticalAlignment.Center;
                titleRow.Children.Add(tag);
            }
            if (!c.Enabled)
            {
                var tag = Text("  disabled", 11, FontWeights.SemiBold);
                tag.Foreground = WarnAmber;
                tag.VerticalAlignment = VerticalAlignment.Center;
                titleRow.Children.Add(tag);
            }
            // The group name appears inline only when the list isn't sorted by group. In "group"
            // sort mode this tag is left off.
            if (_settings.CommandSort != "group")
            {
                var grp = VoiceCommandStore.GroupOf(c);
                if (grp.Length > 0)
                {
                    var tag = Text("  " + grp, 11, FontWeights.Normal);
                    tag.SetResourceReference(TextBlock.ForegroundProperty, "App.TextSecondaryBrush");
                    tag.VerticalAlignment = VerticalAlignment.Center;
                    titleRow.Children.Add(tag);
                }
            }
            left.Children.Add(titleRow);

            // Each alias is quoted and the list is comma-joined, so aliases gear and wheels read:
            // Also: "gear", "wheels".
            if (c.Aliases.Count > 0)
                left.Children.Add(SecondaryText("Also: " + string.Join(", ", c.Aliases.Select(a => "\"" + a + "\""))));

            // A row is one of three kinds. It is a value command when Value is set and Link is
            // null, a linked command whenever Link is set (Value is then ignored), and otherwise a
            // plain command with its own binding.
            var isValue = c.Value != null && c.Link == null;
            string summary;
            bool bound;
            if (isValue)
            {
                // Problem returns null for a usable value. Otherwise its text becomes the summary
                // with a pointer to Edit, and the row counts as unbound.
                var problem = VoiceValues.Problem(c.Value);
                bound      = problem == null;
                summary    = problem == null ? VoiceValues.Describe(c.Value) : problem + " Click Edit to fix it.";
            }
            else if (c.Link != null)
            {
                // The owner profiles are loaded once into _rowLinkOwners and reused by every later
                // linked row.
                if (_rowLinkOwners == null) _rowLinkOwners = VoiceLinks.OwnerProfiles(_profileId);
                bound      = !VoiceLinks.IsBroken(c.Link, VoiceLinks.EffectiveScope(_profileId, c.Index, c.Link, _rowLinkOwners));
                // The + binds tighter than ?:, so the long tail is added only to the broken-link
                // message.
                summary    = bound ? "Runs " + c.Link.Label : "Link broken: " + c.Link.Label
                           + " has nothing bound anymore. Delete this, or add the phrase again from that binding.";
            }
            else
            {
                // BindingSummary both writes the text and sets bound, falling back to the nearest
                // parent's binding when this profile has none.
                summary = BindingSummary(c.Index, out bound);
            }
            var sub = Text(summary, 12, FontWeights.Normal);
            // A bound summary is drawn in the secondary text colour (gray if the resource is
            // missing), and an unbound one in Accent.
            sub.Foreground = bound
                ? (Brush)FindResourceOr("App.TextSecondaryBrush", Brushes.Gray)
                : Accent;
            sub.TextWrapping = TextWrapping.Wrap;
            left.Children.Add(sub);
            card.Children.Add(left);

            var right = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                VerticalAlignment   = VerticalAlignment.Center
            };
            // An unbound row gets the label "Bind…" and true as MakeButton's second argument.
            var bind = MakeButton(bound ? "Bind" : "Bind…", !bound);
            bind.ToolTip = "Choose what this phrase does.";
            bind.Click += (_, __) => BindCommand(c);
            // A value command's job is its value, which only Edit shows, so a
            // second way to open an editor would be two windows for one command --
            // and a linked one has no action of its own to change at all.
            if (c.Link == null && !isValue) right.Children.Add(bind);

            var test = MakeButton("Test", false);
            test.Margin = new Thickness(6, 0, 0, 0);
            test.ToolTip = "Runs the command now, as if you said it.";
            test.Click += async (_, __) =>
            {
                // A value command runs through TestValueCommand, and every other command, linked
                // ones included, goes to FireCommandAsync with its index and phrase.
                if (isValue) TestValueCommand(c); else await FireCommandAsync(c.Index, c.Phrase);
            };
            right.Children.Add(test);

            var group = MakeButton("Group", false);
            group.Margin = new Thickness(6, 0, 0, 0);
            group.ToolTip = "Put this command in a group.";
            // The sender is the Group button itself, so the menu anchors to the button that was
            // clicked.
            group.Click += (sender, __) => ShowGroupMenu((Button)sender, row);
            right.Children.Add(group);

            var edit = MakeButton("Edit", false);
            edit.Margin = new Thickness(6, 0, 0, 0);
            edit.Click += (_, __) => OpenEdit(c);
            right.Children.Add(edit);

            var del = MakeButton("Delete", false);
            del.Margin = new Thickness(6, 0, 0, 0);
            del.Click += (_, __) => DeleteCommand(row);
            right.Children.Add(del);

            Grid.SetColumn(right, 1);
            card.Children.Add(right);

            var wrap = new Border
            {
                Child           = card,
                Padding         = new Thickness(12, 10, 12, 10),
                Margin          = new Thickness(0, 0, 0, 8),
                CornerRadius    = new CornerRadius(6)
            };
            // A command you've made over one your profile was handed gets the same
            // treatment as an overridden binding row -- blue, thicker border -- so
            // "what's mine" reads the same way everywhere in the app.
            wrap.BorderThickness = new Thickness(row.InheritedHere ? 2 : 1);
            // Inherited blue wins over everything, then Accent for a bound row; otherwise
            // App.BorderBrush is used, falling back to DimGray.
            wrap.BorderBrush = row.InheritedHere ? InheritBlue
                : bound ? Accent
                : (Brush)FindResourceOr("App.BorderBrush", Brushes.DimGray);
            // A resource reference, unlike a one-time lookup, keeps the background tracking
            // App.SurfaceBrush if the resource is replaced later.
            wrap.SetResourceReference(Border.BackgroundProperty, "App.SurfaceBrush");
            return wrap;
        }

        /// <summary>
        /// A new phrase is refused if it repeats one you already have; otherwise it's
        /// added and goes straight on to its value or its binding.
        /// </summary>
        private void AddPhrase()
        {
            // Null text is treated as empty, and a blank entry is ignored without a message.
            var phrase = (_txtNewPhrase.Text ?? "").Trim();
            if (phrase.Length == 0) return;

            // The duplicate check runs against the effective list, so a phrase inherited from a
            // parent counts as one you already have.
            var all  = VoiceCommandStore.ResolveEffective(_profileId, _deviceId);
            // Two phrases count as the same when Tokenize gives the same words in the same order,
            // joined with single spaces.
            var norm = string.Join(" ", VoicePhraseMatcher.Tokenize(phrase));
            if (norm.Length == 0)
            {
                Info("That phrase has no words HangarControl can listen for."); return;
            }

            // Both the phrase and every alias of each existing command are compared, and the first
            // match is named in the message.
            var dupe = all.FirstOrDefault(c =>
                string.Join(" ", VoicePhraseMatcher.Tokenize(c.Phrase)) == norm
                || c.Aliases.Any(a => string.Join(" ", VoicePhraseMatcher.Tokenize(a)) == norm));
            if (dupe != null)
            {
                Info("You already have \"" + dupe.Phrase + "\"."); return;
            }

            // -1 excludes no command. The check runs before the Upsert, so the new phrase is never
            // compared with itself.
            var similar = FindSoundAlike(phrase, all, -1);
            // HasSlot picks the kind of command. A phrase with a slot gets a guessed Value and
            // opens Edit afterwards, and one without gets no Value and opens the binding editor.
            var hasSlot = HasSlot(phrase);
            var index   = VoiceCommandStore.AllocateIndex(_profileId, _deviceId);
            VoiceCommandStore.Upsert(_storeId, new VoiceCommandStore.VoiceCommand
            {
                Index  = index,
                Phrase = phrase,
                Value  = hasSlot ? VoiceValues.Guess(phrase) : null
            });
            // The box is cleared and the list and runtime are reloaded before any sound-alike
            // warning, so the warning never stops the add.
            _txtNewPhrase.Text = "";
            RefreshCommands();
            ReloadRuntime();
            if (similar != null)
                Info($"Heads up: \"{phrase}\" sounds a lot like \"{similar}\". If they get mixed up, reword one of them.");

            // The new command is read back through the effective list by its index. If it isn't
            // found, no editor opens.
            var added = VoiceCommandStore.ResolveEffective(_profileId, _deviceId).FirstOrDefault(c => c.Index == index);
            if (added == null) return;
            if (hasSlot) OpenEdit(added);
            else BindCommand(added);
        }

        /// <summary>
        /// The enabled phrase (other than the one being edited) that this one is
        /// close enough to be mistaken for, or null.
        /// </summary>
        private string FindSoundAlike(string phrase, List<VoiceCommandStore.VoiceCommand> others, int exceptIndex)
        {
            // The command being edited and every disabled command are left out, and an empty pool
            // means nothing can be mistaken.
            var pool = others.Where(o => o.Index != exceptIndex && o.Enabled).ToList();
            if (pool.Count == 0) return null;

            var matcher = new VoicePhraseMatcher();
            // Each candidate carries two flags: whether it is a value command, and whether it is a
            // TacPadGrid value command. Both flags require Link to be null.
            matcher.SetCandidates(pool.Select(o => new VoicePhraseMatcher.Candidate(
                o.Index, o.Phrase, o.Aliases,
                o.Value != null && o.Link == null,
                o.Value?.Kind == VoiceValueKind.TacPadGrid && o.Link == null)));

            // The threshold sits 0.08 below the configured one with a floor of 0.6. A setting of
            // 0.75 gives 0.67, and 0.65 gives 0.6.
            var hit = matcher.Match(phrase, Math.Max(0.6, _settings.MatchThreshold - 0.08), null, out _);
            // No hit, or a hit with a negative index, means no sound-alike.
            if (hit == null || hit.Index < 0) return null;
            return hit.Phrase;
        }

        /// <summary>
        /// The edit panel holds the command's value too, so everything the command
        /// does is edited in one place.
        /// </summary>
        private void OpenEdit(VoiceCommandStore.VoiceCommand c)
        {
            // _editingIndex is the index SaveEdit will write to, and it stays set until CloseEdit.
            _editingIndex = c.Index;
            _editTitle.Text = "Edit \"" + c.Phrase + "\"";
            _editPhrase.Text = c.Phrase;
            // Aliases are shown one per line, the same layout SaveEdit splits on.
            _editAliases.Text = string.Join(Environment.NewLine, c.Aliases);
            _editEnabled.IsChecked = c.Enabled;
            _editGroup.Items.Clear();
            // The group list is refilled from the current groups on every open, and its text
            // starts as the command's group, or empty.
            foreach (var g in AllGroups()) _editGroup.Items.Add(g);
            _editGroup.Text = VoiceCommandStore.GroupOf(c);
            _editIsLinked = c.Link != null;
            // A command with no value yet gets one guessed from its phrase, so the value editor
            // opens filled in.
            LoadValueEditor(c.Value ?? VoiceValues.Guess(c.Phrase));

            _editPanel.Visibility = Visibility.Visible;
            _editPanel.BringIntoView();
            _editPhrase.Focus();
        }

        private void CloseEdit()
        {
            _editingIndex = -1;
            _editPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Save writes the command into this profile's own store. If a parent
        /// profile or the craft default already has it, writing it here is what
        /// takes it — there's no second copy to drift out of step with.
        /// </summary>
        private void SaveEdit()
        {
            // 0, or -1 after CloseEdit, means no command is open, so nothing is saved.
            if (_editingIndex <= 0) return;

            var phrase = (_editPhrase.Text ?? "").Trim();
            // The phrase must give Tokenize at least one word. Whitespace-only or wordless text is
            // refused and the panel stays open.
            if (VoicePhraseMatcher.Tokenize(phrase).Count == 0)
            {
                Info("The phrase can't be empty."); return;
            }

            // Splitting on both CR and LF with RemoveEmptyEntries means CRLF line ends don't make
            // blank aliases. "a\r\n  \r\nb " becomes ["a", "b"].
            var aliases = (_editAliases.Text ?? "")
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim()).Where(a => a.Length > 0).ToList();

            // The same resolution the runtime uses, so a linked command keeps its
            // link however many profiles deep it's been tapped from -- and a
            // command that isn't one of yours yet gets made.
            var existing = VoiceCommandStore.ResolveEffective(_profileId, _deviceId)
                .FirstOrDefault(x => x.Index == _editingIndex);

            // The group is trimmed, and empty means ungrouped.
            var group = (_editGroup.Text ?? "").Trim();

            VoiceValueTarget value = null;
            // A value is read only for an unlinked command whose phrase has a slot. Any other save
            // writes Value as null.
            if (existing?.Link == null && HasSlot(phrase))
            {
                value = ReadValueEditor();
                var problem = VoiceValues.Problem(value);
                // An invalid value stops the save and leaves the panel open with what was typed.
                if (problem != null) { Info(problem); return; }
            }

            // The link and pack it had carry over.
            VoiceCommandStore.Upsert(_storeId, new VoiceCommandStore.VoiceCommand
            {
                Index   = _editingIndex,
                Phrase  = phrase,
                Aliases = aliases,
                Enabled = _editEnabled.IsChecked == true,
                Link    = existing?.Link?.Clone(),
                Value   = value,
                Pack    = existing?.Pack,
                Group   = group
            });
            // As in SetGroup, only a named group is registered.
            if (group.Length > 0) EnsureGroup(group);

            // A phrase close to another one gets a warning, without blocking the save.
            var allNow = VoiceCommandStore.ResolveEffective(_profileId, _deviceId);
            // _editingIndex is passed so the command isn't matched against its own new phrase,
            // which is why this runs before CloseEdit resets the index.
            var similar = FindSoundAlike(phrase, allNow, _editingIndex);
            CloseEdit();
            RefreshCommands();
            ReloadRuntime();
            if (similar != null)
                Info($"Heads up: \"{phrase}\" sounds a lot like \"{similar}\". If they get mixed up, reword one of them.");
        }

        private void DeleteCommand(Row row)
        {
            var c = row.Command;
            var window = Window.GetWindow(this);
            // The prompt follows the row. An inherited command is only turned off here, a linked
            // command leaves the other binding alone, and anything else loses its binding too.
            var asks = row.InheritedHere
                ? "\"" + c.Phrase + "\" comes from a parent profile. Turn it off for this profile only?"
                : c.Link != null
                    ? $"Delete \"{c.Phrase}\"? {c.Link.Label} keeps its binding, only the voice command goes."
                    : "Delete \"" + c.Phrase + "\" and what it's bound to?";
            if (CustomMessageBox.Show(window, asks, "Voice Commands",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // A plain delete would let the parent's copy show straight back through.
            if (ParentHasPhrase(c.Index))
            {
                // When the nearest parent holding this index has it live, both the command and its
                // binding are tombstoned here instead of removed.
                VoiceCommandStore.Tombstone(_storeId, c.Index);
                _bindingStore.ClearWithTombstone(_storeId, c.Index);
            }
            else
            {
                // With no live parent copy, the command and its binding are simply removed from
                // this profile's store.
                VoiceCommandStore.Delete(_storeId, c.Index);
                _bindingStore.Clear(_storeId, c.Index);
            }

            // The editor is closed if it holds the deleted command, so a later Save can't write it
            // back.
            if (_editingIndex == c.Index) CloseEdit();
            RefreshCommands();
            ReloadRuntime();
        }

        private bool ParentHasPhrase(int index)
        {
            // The first parent holding the index decides. A cleared entry there returns false even
            // if a farther parent still has the command live.
            foreach (var pid in _parentScopedIds)
            {
                var hit = VoiceCommandStore.LoadScope(pid).FirstOrDefault(x => x.Index == index);
                if (hit != null) return !hit.Cleared;
            }
            return false;
        }

        private void BindCommand(VoiceCommandStore.VoiceCommand c)
        {
            // Any failure is logged as VCV-E100 and shown to the user, and the finally block
            // refreshes the list either way.
            try
            {
                // The saved binding if this profile has one, otherwise what it
                // inherits, otherwise nothing -- in which case the editor opens
                // exactly the way a brand-new one does.
                var own      = _bindingStore.Load(_storeId, c.Index);
                // This profile's own record is used whenever one exists. Only with no own record
                // does the editor start from the inherited binding.
                var shown    = own ?? LoadInheritedBinding(c.Index);
                var existing = shown != null
                    ? DeviceConfigView.BuildUnifiedConfigsFromStore(shown)
                    : null;

                var win = new UnifiedBindingWindow(_storeId, c.Index, "Voice Commands", existing)
                {
                    Owner = Window.GetWindow(this)
                };
                win.TxtHeaderDevice.Text = "\"" + c.Phrase + "\" • Voice Commands";
                win.ShowWindowToggleClaim(_deviceId, c.Index);

                // The store changes only when the dialog returns true, reports WasSaved, and has
                // result configs. Cancelling leaves everything as it was.
                if (win.ShowDialog() == true && win.WasSaved && win.ResultConfigs != null)
                {
                    var store = DeviceConfigView.BuildStoreBindingFromUnified(c.Index, win.ResultConfigs, own);

                    // A result with no actions and a blank description counts as empty and goes
                    // down the clearing path.
                    if (DeviceConfigView.IsEmpty(store) && string.IsNullOrWhiteSpace(store.Description))
                    {
                        // Emptying an inherited binding needs a tombstone, or the
                        // parent's would show straight back through.
                        if ((own == null || own.Cleared) && LoadInheritedBinding(c.Index) != null)
                            _bindingStore.ClearWithTombstone(_storeId, c.Index);
                        else
                            _bindingStore.Clear(_storeId, c.Index);
                    }
                    else
                    {
                        // Anything else is saved in this profile's own store, even when it started
                        // as the parent's binding.
                        _bindingStore.Save(_storeId, store);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "VCV-E100", "Voice binding editor failed", ex);
                Info("Couldn't open the binding editor:\n\n" + ex.Message);
            }
            finally
            {
                RefreshCommands();
            }
        }

        /// <summary>What the nearest parent profile gives this command, if it has one.</summary>
        private ButtonBindingStore.ButtonBinding LoadInheritedBinding(int index)
        {
            foreach (var pid in _parentScopedIds)
            {
                // The nearest parent with a record decides. A cleared one yields null without
                // consulting farther parents.
                var b = _bindingStore.Load(pid, index);
                if (b != null) return b.Cleared ? null : b;
            }
            return null;
        }

        private string BindingSummary(int index, out bool bound)
        {
            bound = false;
            var own   = _bindingStore.Load(_storeId, index);
            // A cleared record of this profile's own shows as unbound, without falling back to a
            // parent. Only a missing own record falls back.
            var shown = own != null ? (own.Cleared ? null : own) : LoadInheritedBinding(index);
            if (shown == null || DeviceConfigView.IsEmpty(shown))
                return "Not bound yet. Click Bind to choose what it does.";

            bound = true;
            var parts = new List<string>();
            // One part for each trigger that does something, joined by bullets: "Does: X   •
            // Long: sequence of 3 steps".
            AddPart(parts, "Does",    shown.Short,    shown.ShortActionMode,    shown.ShortSequence,    shown.ShortStep);
            AddPart(parts, "Then",    shown.Release,  shown.ReleaseActionMode,  shown.ReleaseSequence,  shown.ReleaseStep);
            AddPart(parts, "Long",    shown.Long,     shown.LongActionMode,     shown.LongSequence,     shown.LongStep);
            AddPart(parts, "Double",  shown.DoubleTap, shown.DoubleTapActionMode, shown.DoubleTapSequence, shown.DoubleTapStep);
            // With no actions, the description stands in, and with neither, the summary is just
            // "Bound".
            if (parts.Count == 0 && !string.IsNullOrWhiteSpace(shown.Description))
                parts.Add(shown.Description);
            return parts.Count > 0 ? string.Join("   •   ", parts) : "Bound";
        }

        private static void AddPart(List<string> parts, string label,
            ButtonBindingStore.ActionSpec single, int mode,
            List<ButtonBindingStore.SequenceStep> seq, List<ButtonBindingStore.ActionSpec> step)
        {
            // Mode 1 is a sequence and modes 2 and 3 step or toggle through actions. If the
            // matching list is empty, the code falls through to the single action, which shows
            // only when its kind isn't None.
            if (mode == 1 && seq is { Count: > 0 })
            {
                parts.Add($"{label}: sequence of {seq.Count} steps");
                return;
            }
            if (mode is 2 or 3 && step is { Count: > 0 })
            {
                // Mode 3 with four actions under Long reads "Long: toggle through 4 actions".
                parts.Add($"{label}: {(mode == 3 ? "toggle" : "step")} through {step.Count} actions");
                return;
            }
            if (single is { Kind: not ButtonBindingStore.ActionKind.None })
                parts.Add(label + ": " + (single.DisplayName ?? single.ToDisplay()));
        }

        /// <summary>
        /// "gyro off and rate off" is two voice commands said as one; fire them
        /// back to back with a short beat between, as if each had been said.
        /// </summary>
        private async Task FireManyAsync(List<VoicePhraseMatcher.MatchResult> many)
        {
            // When the service isn't running or another profile is active, only the first match is
            // passed on and the rest aren't tried.
            if (!GlobalInputRuntime.Instance.IsRunning ||
                GlobalInputRuntime.Instance.ActiveProfileId != _profileId)
            {
                await FireCommandAsync(many[0].Index, many[0].Phrase); // reports why it can't
                return;
            }

            // Each FireMatchAsync overwrites _testResult, so the text from before the loop is kept
            // and restored with " Ran them." at the end.
            var summary = _testResult.Text;
            for (var i = 0; i < many.Count; i++)
            {
                // The 120 ms pause comes between commands, not before the first.
                if (i > 0) await Task.Delay(120);
                await FireMatchAsync(many[i]);
            }
            _testResult.Text = summary + " Ran them.";
        }

        private async Task FireMatchAsync(VoicePhraseMatcher.MatchResult m)
        {
            // The match is looked up again by index in the effective list. A value command with no
            // link is fired here with the spoken value, and any other command goes to
            // FireCommandAsync.
            var c = VoiceCommandStore.ResolveEffective(_profileId, _deviceId).FirstOrDefault(x => x.Index == m.Index);
            if (c?.Value != null && c.Link == null)
            {
                if (!CanRunHere()) return;
                // The value and the spoken text are copied into locals before the work moves to a
                // pool thread.
                var value = c.Value; var spoken = m.Value;
                var summary = await Task.Run(() =>
                {
                    string s; VoiceRuntime.Instance.FireValue(_profileId, value, spoken, out s); return s;
                });
                // The summary FireValue returns is shown after the await, along with the phrase
                // that matched.
                _testResult.Text = "\"" + m.Phrase + "\": " + summary;
                return;
            }
            await FireCommandAsync(m.Index, m.Phrase);
        }

        private bool CanRunHere()
        {
            // Both checks explain themselves in a message and return false, and the running check
            // comes first.
            if (!GlobalInputRuntime.Instance.IsRunning)
            { Info("Start HangarControl's service first, then Test will run the command."); return false; }
            if (GlobalInputRuntime.Instance.ActiveProfileId != _profileId)
            { Info("This isn't the active profile, so Test would run the active profile's version of this command. Switch to this profile to test it."); return false; }
            return true;
        }
    }
}
