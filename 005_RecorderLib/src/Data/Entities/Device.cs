/*
 * Entity for a capture device, linked to profiles through ProfileDevice and referenced by source
 * recordings. The pair of Type and DeviceId is unique, so the same device id may appear once under
 * each type.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderLib.Data.Entities;

/// <summary>A capture device known to the recorder.</summary>
public class Device
{
    public int Id { get; set; }
    [MaxLength(20)]
    public string Type { get; set; } = "";
    [MaxLength(255)]
    public string DeviceId { get; set; } = "";
    [MaxLength(255)]
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<ProfileDevice> ProfileDevices { get; set; } = new List<ProfileDevice>();
    public ICollection<SourceRecording> SourceRecordings { get; set; } = new List<SourceRecording>();
}
