/*
 * Progress snapshot for a running deploy: position out of a total, the current item's name and
 * status text.
 */
namespace HangarControl.Services.ModsHangar
{
    public class DeployProgress
    {
        public int Current { get; set; }
        public int Total { get; set; }
        public string CurrentItem { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
