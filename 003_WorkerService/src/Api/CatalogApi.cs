using System.Text.Json;

namespace Catalog.Api;

/// <summary>JSON options for the catalog servers' APIs: web defaults (case-insensitive names).</summary>
public static class CatalogJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
}

/// <summary>A task from the task server, as the worker caches it.</summary>
public sealed record ExternalTask(
    int Id,
    int SiteId,
    string? SiteName,
    string Name,
    string? Description,
    int? HourlyRateCents,
    string? Currency,
    string Status,
    short Priority,
    DateTime? CreationTime,
    int TotalRecordedMinutes,
    DateTime Version);
