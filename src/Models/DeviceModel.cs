namespace BRAVINO.Models
{
    /// <summary>The supply models the program drives.</summary>
    public enum DeviceModel
    {
        KA3005PS,
        KA3010P,
        KA3010PS,
        KWR102,
        RD6018
    }
}
