using System.Collections.Concurrent;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// The axis binding: which event the axis value is sent to (the segment that sends the value
    /// over the whole travel), plus live values from devices DirectInput cannot read (MIDI faders).
    /// </summary>
    public partial class AxisBindDialog
    {
        private static readonly ConcurrentDictionary<(Guid, int), double> s_external = new();

        /// <summary>A 0..1 value for a device axis, shown by an open dialog for that axis.</summary>
        public static void PushExternalAxisValue(Guid deviceId, int axisIndex, double value01)
            => s_external[(deviceId, axisIndex)] = Math.Clamp(value01, 0.0, 1.0);

        public static void ClearExternalAxisValues(Guid deviceId)
        {
            foreach (var key in s_external.Keys.Where(k => k.Item1 == deviceId).ToList())
                s_external.TryRemove(key, out _);
        }

        private static bool TryGetExternalAxisValue(Guid deviceId, int axisIndex, out double value01)
            => s_external.TryGetValue((deviceId, axisIndex), out value01);

        private AxisBindingStore.Segment? AxisValueSegment => _binding?.Segments?.FirstOrDefault(s => s != null && s.UseAxisValue);

        private void LoadAxisEvent()
        {
            if (string.IsNullOrEmpty(TitleText.Text)) TitleText.Text = Title;
            TxtAxisEvent.Text = AxisValueSegment?.Action?.SimEvent ?? _binding?.SimEvent ?? "";
        }

        /// <summary>
        /// An event name makes (or updates) the whole-travel segment; an empty box removes it.
        /// Zone segments are kept as they are.
        /// </summary>
        private void SaveAxisEvent()
        {
            var name = TxtAxisEvent.Text.Trim();
            _binding.Segments ??= new List<AxisBindingStore.Segment>();
            var seg = AxisValueSegment;
            if (name.Length == 0)
            {
                if (seg != null) _binding.Segments.Remove(seg);
                return;
            }
            if (seg == null)
            {
                seg = new AxisBindingStore.Segment { ThresholdPercent = 0.0, Direction = "Both", UseAxisValue = true };
                _binding.Segments.Insert(0, seg);
            }
            seg.Action ??= new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect };
            seg.Action.SimEvent = name;
            _binding.Cleared = false;
        }
    }
}
