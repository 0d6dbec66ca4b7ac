namespace HangarControl.Integration.PMDG;

/// <summary>
/// Value kinds of PMDG data fields.
/// </summary>
public enum PmdgFieldKind
{
    /// <summary>
    /// Bool is zero, so an unset kind reads as Bool.
    /// </summary>
    Bool,
    U8,
    U16,
    I16,
    U32,
    I32,
    F32,
    Text
}
