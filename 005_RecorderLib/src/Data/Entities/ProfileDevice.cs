namespace RecorderLib.Data.Entities;

/// <summary>A device of a profile, with its JSON capture settings.</summary>
public class ProfileDevice
{
    public int ProfileId { get; set; }
    public int DeviceId { get; set; }
    public string? Config { get; set; }

    public Profile Profile { get; set; } = null!;
    public Device Device { get; set; } = null!;
}
