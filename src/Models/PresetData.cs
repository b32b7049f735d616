namespace BRAVINO.Models
{
    /// <summary>
    /// One stored preset (F1-F8): its name, set voltage and current, and whether it is shown.
    /// </summary>
    public class PresetData
    {
        public string Name { get; set; } = string.Empty;
        public double Voltage { get; set; }
        public double Current { get; set; }
        public bool Enabled { get; set; }
    }
}
