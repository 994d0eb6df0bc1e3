/*
 * Holds a local copy of a task's fields. The Currency default and the UTC CachedAt stamp apply
 * only when a new instance is created.
 */
using System.Text.Json.Serialization;

namespace WorkerService.Data.Entities;

public class TaskCache
{
    public int Id { get; set; }
    public int SiteId { get; set; }
    /// <summary>Site name from the server. NULL until the next sync.</summary>
    public string? SiteName { get; set; }
    /// <summary>
    /// The required modifier makes every object initializer set Name.
    /// </summary>
    public required string Name { get; set; }
    public string? Description { get; set; }
    public int? HourlyRateCents { get; set; }
    public string Currency { get; set; } = "EUR";
    public string? Status { get; set; }
    public short Priority { get; set; }
    public DateTime? CreationTime { get; set; }
    public int TotalRecordedMinutes { get; set; }
    public DateTime Version { get; set; }
    public DateTime CachedAt { get; set; } = DateTime.UtcNow;
}
