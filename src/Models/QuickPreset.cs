/*
 * Holds one quick preset's name, voltage, current and enabled flag as properties whose setters all
 * go through SetProperty from BaseViewModel.
 */
using BRAVINO.MVVM;

namespace BRAVINO.Models
{
    /// <summary>A preset button (F1-F8) as the view shows and edits it.</summary>
    public class QuickPreset : BaseViewModel
    {
        private string _name = string.Empty;
        private double _voltage;
        private double _current;
        private bool _enabled;

        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public double Voltage { get => _voltage; set => SetProperty(ref _voltage, value); }
        public double Current { get => _current; set => SetProperty(ref _current, value); }
        public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    }
}
