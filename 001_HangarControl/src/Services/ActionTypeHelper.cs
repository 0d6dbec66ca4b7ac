using HangarControl.Views.ControlBindings;

namespace HangarControl.Services
{
    /// <summary>
    /// The stored values of the default action type (UiSettings.DefaultActionType), which are the
    /// ActionType numbers.
    /// </summary>
    public static class ActionTypeHelper
    {
        public const int Keyboard = (int)ActionType.Keyboard;
        public const int SimConnect = (int)ActionType.SimConnect;
        public const int XPlaneCommand = (int)ActionType.XPlaneCommand;
        public const int XPlaneDataRef = (int)ActionType.XPlaneDataRef;
        public const int DcsCommand = (int)ActionType.DcsCommand;
    }
}
