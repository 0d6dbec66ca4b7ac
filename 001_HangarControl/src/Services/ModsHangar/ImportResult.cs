/*
 * Result of normalizing an imported folder: a success flag, the resulting path and an optional
 * message.
 */
namespace HangarControl.Services.ModsHangar
{
    public class ImportResult
    {
        public bool Success { get; set; }
        public string NormalizedPath { get; set; } = "";
        public string? Message { get; set; }
    }
}
