/*
 * Totals for a batch deploy: an overall success flag, counts of succeeded and failed items, and
 * the collected error messages.
 */
using System.Collections.Generic;

namespace HangarControl.Services.ModsHangar
{
    public class BatchDeployResult
    {
        public bool Success { get; set; }
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        public List<string> Errors { get; set; } = new();
    }
}
