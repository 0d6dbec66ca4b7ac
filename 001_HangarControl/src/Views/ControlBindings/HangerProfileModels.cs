using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>A Control Bindings hangar as the Hangars &amp; Profiles lists show it.</summary>
    public sealed class Hanger : INotifyPropertyChanged
    {
        private string _name = "";
        private bool _isActive;

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get => _name; set => Set(ref _name, value); }
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
        /// <summary>msfs, xplane, dcs, ats or custom.</summary>
        public string SimulatorType { get; set; } = "msfs";

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public override string ToString() => Name;
    }

    /// <summary>A bindings profile inside a hangar; a child profile names its parent.</summary>
    public sealed class Profile : INotifyPropertyChanged
    {
        private string _name = "";
        private bool _isActive;
        private bool _isBoundAircraftLoaded;
        private Guid? _parentProfileId;

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid HangerId { get; set; }
        public string Name { get => _name; set => Set(ref _name, value); }
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
        public Guid? ParentProfileId
        {
            get => _parentProfileId;
            set { if (Set(ref _parentProfileId, value)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChild))); }
        }
        /// <summary>True while the aircraft bound to this profile is loaded in the simulator (the LED).</summary>
        public bool IsBoundAircraftLoaded { get => _isBoundAircraftLoaded; set => Set(ref _isBoundAircraftLoaded, value); }
        /// <summary>Child rows are drawn indented under their parent.</summary>
        public bool IsChild => ParentProfileId.HasValue && ParentProfileId.Value != Guid.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        public override string ToString() => Name;
    }
}
