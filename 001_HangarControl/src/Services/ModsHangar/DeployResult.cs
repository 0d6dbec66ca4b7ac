/*
 * Outcome of a single deploy: a success flag, counts of processed and skipped items, warnings and
 * errors, and an optional message.
 */
namespace HangarControl.Services.ModsHangar
{
    public class DeployResult
    {
        public bool Success { get; set; }
        public int ItemsProcessed { get; set; }
        public int ItemsSkipped { get; set; }
        public int Warnings { get; set; }
        public int Errors { get; set; }
        public string? Message { get; set; }
    }
}
