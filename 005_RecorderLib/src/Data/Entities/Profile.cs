/*
 * Entity for a reusable, named set of recording options whose flags and chunk duration match the
 * same-named fields on Session. Name is unique in the database. Deleting a profile removes its
 * ProfileDevice rows, and its sessions remain with ProfileId set to null.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderLib.Data.Entities;

/// <summary>A named set of recording settings that sessions start from.</summary>
public class Profile
{
    public int Id { get; set; }
    [MaxLength(255)]
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public bool ProcessWhileRecording { get; set; }
    public bool CreateOneFpsVersion { get; set; }
    public bool Create32xSpeedup { get; set; }
    public bool CreateWaveform { get; set; }
    public bool StoreOriginal { get; set; }
    public bool CompressRecording { get; set; }
    public int ChunkDurationSeconds { get; set; }
    public bool AutoMergeOverlay { get; set; }
    public bool AutoMergeAudio { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<ProfileDevice> ProfileDevices { get; set; } = new List<ProfileDevice>();
    public ICollection<Session> Sessions { get; set; } = new List<Session>();
}
