/*
 * Entity for one captured source in a session. RecordingManager writes its chunk files into
 * BasePath and sets Status to "recording" and later "stopped". Deleting the session deletes it,
 * while deleting its device only clears DeviceId.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderLib.Data.Entities;

/// <summary>One source (screen, camera, microphone) recorded within a session.</summary>
public class SourceRecording
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    public int? DeviceId { get; set; }
    [MaxLength(20)]
    public string SourceType { get; set; } = "";
    [MaxLength(255)]
    public string? SourceName { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsOverlay { get; set; }
    public double OffsetSeconds { get; set; }
    [MaxLength(500)]
    public string? BasePath { get; set; }
    public string? Config { get; set; }
    [MaxLength(20)]
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Session Session { get; set; } = null!;
    public Device? Device { get; set; }
    public ICollection<Chunk> Chunks { get; set; } = new List<Chunk>();
}
