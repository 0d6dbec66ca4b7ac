/*
 * Four command kinds: SimConnect, LVar, BEvent and Keyboard; SimConnect is the default.
 */
namespace HangarControl.Services.ControlBindings;

public enum ReverseCommandType { SimConnect, LVar, BEvent, Keyboard }
