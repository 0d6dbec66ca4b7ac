namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Log module ids used by the Mods Hangar services.
    /// </summary>
    public static class LogCategories
    {
        public const string ModsHangar = "ModsHangar";
    }
}
