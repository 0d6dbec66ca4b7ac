/*
 * Holds the latest reading of one monitored variable, along with change tracking that a bound view
 * displays. The first assignment to Value becomes the baseline and does not count as a change.
 * Each later, different value moves the old one into PreviousValue, raises ChangeCount and sets
 * HasChanged. Derived string properties turn this state into display text, and each mutation
 * raises PropertyChanged for the properties that depend on it. ClearChangeFlag clears only the
 * marker; ResetChanges clears all tracking.
 */
using System;
using System.ComponentModel;

namespace SimMonitor.Models
{
    public class SimVariable : INotifyPropertyChanged
    {
        private double _value;
        /// <summary>
        /// Once set, this stays true; ResetChanges does not clear it, so after a reset the next
        /// different reading counts as a change again.
        /// </summary>
        private bool _hasReading;
        private double _previousValue;
        private bool _isWatched;
        private bool _hasChanged;
        private int _changeCount;
        
        public string Name { get; set; } = string.Empty;
        public VariableType Type { get; set; }
        public string Units { get; set; }
        public string Vendor { get; set; }
        public double Value
        {
            get => _value;
            set
            {
                // Example: a first reading of 0 sets both value and previous to 0 with a count of
                // 0. A later 5 moves 0 into PreviousValue, sets the count to 1 and sets HasChanged
                // to true.
                if (!_hasReading)
                {
                    // First read here. Do not mark changed.
                    _hasReading = true;
                    _value = value;
                    _previousValue = value;

                    OnPropertyChanged(nameof(Value));
                    OnPropertyChanged(nameof(DisplayValue));
                    return;
                }

                // The comparison is exact, so repeating the same value raises no events. NaN never
                // equals itself, so each NaN that follows a NaN counts as a change.
                if (_value != value)
                {
                    PreviousValue = _value;
                    _value = value;
                    ChangeCount++;

                    // The setter never clears this, so the marker stays until ClearChangeFlag or
                    // ResetChanges runs.
                    HasChanged = true;

                    OnPropertyChanged(nameof(Value));
                    OnPropertyChanged(nameof(DisplayValue));
                    OnPropertyChanged(nameof(PreviousDisplayValue));
                    OnPropertyChanged(nameof(ChangeIndicator));
                    OnPropertyChanged(nameof(ChangeCount));
                }
            }
        }
        public double PreviousValue
        {
            get => _previousValue;
            set { _previousValue = value; OnPropertyChanged(nameof(PreviousValue)); }
        }
        public bool IsWatched
        {
            get => _isWatched;
            set { _isWatched = value; OnPropertyChanged(nameof(IsWatched)); }
        }
        public bool HasChanged
        {
            get => _hasChanged;
            set 
            { 
                _hasChanged = value; 
                OnPropertyChanged(nameof(HasChanged));
                OnPropertyChanged(nameof(ChangeIndicator));
            }
        }

        // Count of changes since reset
        public int ChangeCount
        {
            get => _changeCount;
            // Private setter, so only the Value setter and ResetChanges change the count.
            private set 
            { 
                _changeCount = value; 
                OnPropertyChanged(nameof(ChangeCount)); 
            }
        }

        public string TypeDisplay
        {
            get
            {
                // Any value outside the four listed members shows as "Unknown".
                return Type switch
                {
                    VariableType.LVar => "L:Var",
                    VariableType.SimVar => "SimVar",
                    VariableType.BEvent => "B:Event",
                    VariableType.HEvent => "H:Event",
                    _ => "Unknown"
                };
            }
        }

        // Formatted value
        public string DisplayValue => Value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        
        // Previous value with 3 decimal places, empty until the first change
        public string PreviousDisplayValue => ChangeCount > 0? PreviousValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) : "";
        
        // Change indicator (● if changed, empty if not)
        public string ChangeIndicator => HasChanged ? "●" : "";

        // SimConnect internals
        public uint DefinitionId { get; set; }
        public uint RequestId { get; set; }
        public bool IsRegistered { get; set; }

        /// <summary>
        /// Only the marker is cleared; the count and previous value are kept, so
        /// PreviousDisplayValue keeps showing.
        /// </summary>
        public void ClearChangeFlag()
        {
            HasChanged = false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills the name only when no argument is passed; each call here passes
        /// one through nameof.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Resets change tracking (count, flags, previous value).
        /// </summary>
        public void ResetChanges()
        {
            ChangeCount = 0;          // uses private setter → fires PropertyChanged
            HasChanged = false;       // clears HasChanged
            _previousValue = _value;  // avoid “fake change” because previous = current

            // If the UI relies on these for display/hide logic, notify them
            OnPropertyChanged(nameof(ChangeCount));
            // With the count back at zero, PreviousDisplayValue becomes empty again, so bound
            // views must be told.
            OnPropertyChanged(nameof(PreviousDisplayValue));
            OnPropertyChanged(nameof(ChangeIndicator));
        }

    }
}
