/*
 * Plain enums naming the choices for the voice service: AI provider, listen mode, model size and
 * value kind.
 */
namespace HangarControl.Services.Voice;

public enum VoiceAiProvider { Anthropic, OpenAiCompatible }

public enum VoiceListenMode { PushToTalk, AlwaysOn, WakeWord }

public enum VoiceModelSize { Tiny, Base, Small, Turbo }

public enum VoiceValueKind { Heading, Altitude, FlightLevel, VerticalSpeed, Speed, ComActive, ComStandby, NavActive, NavStandby, Squawk, Altimeter, Course, Number, Flaps, FlapsSteps, TacPad, TacPadGrid }
