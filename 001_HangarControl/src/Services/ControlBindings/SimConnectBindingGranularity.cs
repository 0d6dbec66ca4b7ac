/*
 * Aircraft match scope for a binding: type model, title or exact livery.
 */
namespace HangarControl.Services.ControlBindings;

public enum SimConnectBindingGranularity
{
    TypeModel,
    Title,
    ExactLivery
}
