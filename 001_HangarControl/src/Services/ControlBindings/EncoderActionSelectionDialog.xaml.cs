/*
 * Asks which kind of action to bind to an encoder and reports the choice as a type-name string in
 * SelectedActionType. The constructor maps an existing action's kind onto one radio button. It
 * selects none when the action has conditional groups or a kind with no matching radio. OK with a
 * checked radio closes with true and a name. Clear closes with true and null. Cancel, or OK with
 * nothing checked, closes with false.
 */
using System;
using System.Windows;

namespace HangarControl.Services.ControlBindings
{
    public partial class EncoderActionSelectionDialog : Window
    {
        /// <summary>
        /// Stays null after Clear, Cancel, or OK with no radio checked; otherwise it holds one of
        /// the fixed names assigned in BtnOk_Click.
        /// </summary>
        public string? SelectedActionType { get; private set; }

        public EncoderActionSelectionDialog(ButtonBindingStore.ActionSpec? existingAction)
        {
            InitializeComponent();
            // Clear is offered only when there is an existing action that it could remove.
            BtnClear.Visibility = existingAction == null ? Visibility.Collapsed : Visibility.Visible;

            // Pre-select matching radio when editing an existing action
            if (existingAction != null)
            {
                var kind = existingAction.Kind;

                // If an action already has conditional groups attached, don't pre-select any
                // leaf type — the existing action is the conditional bank and is beyond what
                // this dialog can edit.
                if (existingAction.ConditionalActions != null && existingAction.ConditionalActions.Count > 0)
                {
                    SelectNone();
                    return;
                }

                // The var-prefixed SimConnect test must run before the plain SimConnect branch,
                // otherwise an event starting with LVAR: would check RbSimConnect instead of
                // RbSimVar.
                if (kind == ButtonBindingStore.ActionKind.Keyboard)
                    RbKeyboard.IsChecked = true;
                else if (kind == ButtonBindingStore.ActionKind.SimConnect
                         && IsVarAction(existingAction.SimEvent))
                    RbSimVar.IsChecked = true;
                else if (kind == ButtonBindingStore.ActionKind.SimConnect)
                    RbSimConnect.IsChecked = true;
                else if (kind == ButtonBindingStore.ActionKind.XPlaneCommand)
                    RbXPlaneCommand.IsChecked = true;
                else if (kind == ButtonBindingStore.ActionKind.XPlaneDataRef)
                    RbXPlaneDataRef.IsChecked = true;
                else if (kind == ButtonBindingStore.ActionKind.DcsCommand)
                    RbDcsCommand.IsChecked = true;
                else if (kind == ButtonBindingStore.ActionKind.SetFlag
                         || kind == ButtonBindingStore.ActionKind.ClearFlag
                         || kind == ButtonBindingStore.ActionKind.ToggleFlag)
                    RbFlag.IsChecked = true;
                else if (kind == ButtonBindingStore.ActionKind.SetHcVar
                         || kind == ButtonBindingStore.ActionKind.IncrementHcVar
                         || kind == ButtonBindingStore.ActionKind.DecrementHcVar)
                    RbHcVariable.IsChecked = true;
                else if (kind == ButtonBindingStore.ActionKind.VJoyButton
                         || kind == ButtonBindingStore.ActionKind.VJoyAxis)
                    RbVJoy.IsChecked = true;
                else
                    SelectNone();
            }
        }

        /// <summary>
        /// Unchecks the keyboard radio and rewrites the prompt; if no other radio is checked, OK
        /// then closes with false, which is how keeping the existing action comes back.
        /// </summary>
        private void SelectNone()
        {
            RbKeyboard.IsChecked = false;
            TxtQuestion.Text = "This action was set up elsewhere. Pick a type to replace it, or press OK to keep it.";
        }

        /// <summary>
        /// True when the event name starts with LVAR:, AVAR: or BVAR:, ignoring case; null, empty
        /// or whitespace-only input returns false before any prefix is tested.
        /// </summary>
        internal static bool IsVarAction(string? simEvent) =>
            !string.IsNullOrWhiteSpace(simEvent)
            && (simEvent.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                || simEvent.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                || simEvent.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase));

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (RbKeyboard.IsChecked == true)
                SelectedActionType = "Keyboard";
            else if (RbSimConnect.IsChecked == true)
                SelectedActionType = "SimConnect";
            else if (RbSimVar.IsChecked == true)
                SelectedActionType = "SimVar";
            else if (RbXPlaneCommand.IsChecked == true)
                SelectedActionType = "XPlaneCommand";
            else if (RbXPlaneDataRef.IsChecked == true)
                SelectedActionType = "XPlaneDataRef";
            else if (RbDcsCommand.IsChecked == true)
                SelectedActionType = "DcsCommand";
            else if (RbFlag.IsChecked == true)
                SelectedActionType = "Flag";
            else if (RbHcVariable.IsChecked == true)
                SelectedActionType = "HcVariable";
            else if (RbVJoy.IsChecked == true)
                SelectedActionType = "VJoy";
            else
            {
                // No radio checked gives the same false result as Cancel, and SelectedActionType
                // is left as it was.
                DialogResult = false;
                Close();
                return;
            }

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            SelectedActionType = null;
            DialogResult = false;
            Close();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Clear is told apart from Cancel only by DialogResult: both leave SelectedActionType
            // null, but Clear returns true.
            SelectedActionType = null;
            DialogResult = true;
            Close();
        }
    }
}
