/*
 * Keeps a local table of open tasks in step with the remote task server and answers reads from
 * that table. GetTasksAsync reads the table and calls RefreshTasksAsync when a refresh is forced,
 * when the table is empty, or when its oldest row is more than fifteen minutes old;
 * GetTasksBySiteAsync builds on GetTasksAsync. RefreshTasksAsync fetches tasks with an
 * authenticated client from AuthService and adds the current user's recorded minutes to each one.
 * It then deletes rows the server no longer lists and adds or updates the rest. Every failure
 * returns 0 instead of throwing. The classes at the end describe the JSON the server sends, and
 * TaskStatusMapper turns numeric statuses into text.
 */
using System.Net.Http.Json;
using Catalog.Api;
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WorkerService.Data;
using WorkerService.Data.Entities;

namespace WorkerService.Services;

/// <summary>
/// Manages external tasks from the task server.
/// - Fetches tasks from task server and updates cache
/// - Reads cached tasks from local DB
/// </summary>
public class TaskService
{
    private readonly WorkerDbContext _db;
    private readonly AuthService _authService;
    private readonly ILogger<TaskService> _logger;
    private readonly CatalogLogger _log;

    // Cache tasks for 15 minutes
    private static readonly TimeSpan CacheMaxAge = TimeSpan.FromMinutes(15);

    public TaskService(
        WorkerDbContext db,
        AuthService authService,
        ILogger<TaskService> logger,
        CatalogLogger log)
    {
        _db = db;
        _authService = authService;
        _logger = logger;
        _log = log;
    }

    /// <summary>
    /// Get cached tasks. If cache is empty or stale, fetch from server.
    /// </summary>
    public async Task<List<TaskCache>> GetTasksAsync(bool forceRefresh = false)
    {
        var cachedTasks = await _db.TaskCaches
            .OrderBy(t => t.SiteName)
            .ThenBy(t => t.Name)
            .ToListAsync();

        var shouldRefresh = forceRefresh || cachedTasks.Count == 0;

        if (!shouldRefresh && cachedTasks.Count > 0)
        {
            // Staleness is judged by the oldest row. For example, with rows cached at 10:00 and
            // 10:10 and the time now 10:16, the oldest row is 16 minutes old, which exceeds 15, so
            // every row is refreshed.
            var oldestCacheTime = cachedTasks.Min(t => t.CachedAt);
            shouldRefresh = DateTime.UtcNow - oldestCacheTime > CacheMaxAge;
        }

        if (shouldRefresh)
        {
            await RefreshTasksAsync();
            // The table is read again after every refresh: a failed refresh leaves it as it was,
            // so callers still receive the old tasks, and an emptied one gives none.
            cachedTasks = await _db.TaskCaches
                .OrderBy(t => t.SiteName)
                .ThenBy(t => t.Name)
                .ToListAsync();
        }

        return cachedTasks;
    }

    /// <summary>
    /// Get a specific task by ID.
    /// </summary>
    public async Task<TaskCache?> GetTaskAsync(int id)
    {
        // FindAsync looks up the primary key and returns an entity the context already tracks
        // without querying, or null when there is no such row.
        return await _db.TaskCaches.FindAsync(id);
    }

    /// <summary>
    /// Refresh tasks from the task server.
    /// </summary>
    public async Task<int> RefreshTasksAsync()
    {
        _log.Debug("Refreshing tasks list...");
        // The client is declared outside the try block so the finally block can dispose it on
        // every exit, including the early returns.
        HttpClient? client = null;
        try
        {
            client = await _authService.CreateAuthenticatedClientAsync();
            if (client == null)
            {
                _logger.LogWarning("Cannot refresh tasks: not authenticated");
                return 0;
            }

            // Fetch tasks with members to get recorded minutes info
            var queryParams = "?IncludeData=true&OpenOnly=true&PerPage=1000";
            var url = $"api/mail/tasks{queryParams}";

            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to fetch tasks: {StatusCode}", response.StatusCode);
                return 0;
            }

            // The body is read with the shared CatalogJsonOptions.Default, so property names must
            // match what those options expect.
            var tasksResponse = await response.Content.ReadFromJsonAsync<TasksApiResponse>(CatalogJsonOptions.Default);
            if (tasksResponse?.Items == null)
            {
                _logger.LogWarning("Invalid response from server");
                return 0;
            }

            _log.Debug($"Got {tasksResponse.Items.Length} tasks from server");

            // When there is no current user id, every task gets 0 recorded minutes.
            var currentUserId = await _authService.GetCurrentUserIdAsync();

            var serverTasks = tasksResponse.Items
                .Select(t =>
                {
                    // Only the current user's member entry counts. For example, with members A at
                    // 30 minutes and B at 45 minutes and B as the current user,
                    // TotalRecordedMinutes becomes 45, not 75.
                    var currentUserMember = currentUserId.HasValue
                        ? t.Members?.FirstOrDefault(m => m.PersonID == currentUserId.Value)
                        : null;
                    var recordedMinutes = currentUserMember?.NumRecordedMinutes ?? 0;

                    // The long ids are cast to int. In the default unchecked context, a value
                    // above int.MaxValue keeps only its low 32 bits.
                    return new ExternalTask(
                        (int)t.TaskID,
                        (int)t.SiteID,
                        t.SiteName,
                        t.Title,
                        t.Description,
                        t.HourlyRateCents,
                        t.Currency,
                        TaskStatusMapper.MapTaskStatus(t.Status),
                        t.Priority,
                        t.CreationTime,
                        recordedMinutes,
                        t.Version
                    );
                })
                .ToList();

            // Update cache
            var existingIds = await _db.TaskCaches.Select(t => t.Id).ToListAsync();

            // Remove tasks that no longer exist on server
            var serverIds = serverTasks.Select(t => t.Id).ToHashSet();
            // For example, with cached ids {1,2,3} and server ids {2,3,4}, id 1 is deleted, ids 2
            // and 3 are updated and id 4 is added. Because only open tasks are requested, tasks
            // that were completed or closed also leave the cache.
            var toRemove = existingIds.Where(id => !serverIds.Contains(id)).ToList();
            if (toRemove.Count > 0)
            {
                // ExecuteDeleteAsync runs in the database at once, outside the change tracker. The
                // deletions stay in place even if the later SaveChangesAsync fails.
                await _db.TaskCaches
                    .Where(t => toRemove.Contains(t.Id))
                    .ExecuteDeleteAsync();
            }

            // Upsert each task
            foreach (var serverTask in serverTasks)
            {
                // Each FindAsync can issue its own query when the row is not already tracked.
                var existing = await _db.TaskCaches.FindAsync(serverTask.Id);
                if (existing == null)
                {
                    // A missing currency is stored as "EUR".
                    _db.TaskCaches.Add(new TaskCache
                    {
                        Id = serverTask.Id,
                        SiteId = serverTask.SiteId,
                        SiteName = serverTask.SiteName,
                        Name = serverTask.Name,
                        Description = serverTask.Description,
                        HourlyRateCents = serverTask.HourlyRateCents,
                        Currency = serverTask.Currency ?? "EUR",
                        Status = serverTask.Status,
                        Priority = serverTask.Priority,
                        CreationTime = serverTask.CreationTime,
                        TotalRecordedMinutes = serverTask.TotalRecordedMinutes,
                        Version = serverTask.Version,
                        CachedAt = DateTime.UtcNow
                    });
                }
                else
                {
                    existing.SiteId = serverTask.SiteId;
                    existing.SiteName = serverTask.SiteName;
                    existing.Name = serverTask.Name;
                    existing.Description = serverTask.Description;
                    existing.HourlyRateCents = serverTask.HourlyRateCents;
                    existing.Currency = serverTask.Currency ?? "EUR";
                    existing.Status = serverTask.Status;
                    existing.Priority = serverTask.Priority;
                    existing.CreationTime = serverTask.CreationTime;
                    existing.TotalRecordedMinutes = serverTask.TotalRecordedMinutes;
                    existing.Version = serverTask.Version;
                    // CachedAt is reset on every update, so the staleness check in GetTasksAsync
                    // counts from this refresh.
                    existing.CachedAt = DateTime.UtcNow;
                }
            }

            // All adds and updates are committed together by this one call.
            await _db.SaveChangesAsync();

            _logger.LogInformation("Refreshed {Count} tasks from server", serverTasks.Count);
            // The count is the number of tasks the server sent, not the number of rows changed.
            return serverTasks.Count;
        }
        catch (Exception ex)
        {
            // Any exception, such as a network, JSON or database error, is logged and swallowed
            // here.
            _logger.LogError(ex, "Error refreshing tasks");
            return 0;
        }
        finally
        {
            client?.Dispose();
        }
    }

    /// <summary>
    /// Get tasks grouped by site.
    /// </summary>
    public async Task<Dictionary<string, List<TaskCache>>> GetTasksBySiteAsync()
    {
        var tasks = await GetTasksAsync();
        // Tasks with a null site name are grouped under "Unknown", together with any site that is
        // really named "Unknown". The groups follow the site-name order that GetTasksAsync
        // returns.
        return tasks.GroupBy(t => t.SiteName ?? "Unknown")
            .ToDictionary(g => g.Key, g => g.ToList());
    }
}

// API response DTOs for this service
public class TasksApiResponse
{
    public int? TotalCount { get; set; }
    public TaskApiItem[]? Items { get; set; }
}

public class TaskApiItem
{
    /// <summary>
    /// The server sends 64-bit ids, which RefreshTasksAsync narrows to int.
    /// </summary>
    public long TaskID { get; set; }
    public long SiteID { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// The raw numeric status is turned into text by TaskStatusMapper before it is cached.
    /// </summary>
    public short Status { get; set; }
    public string? SiteName { get; set; }
    public int? HourlyRateCents { get; set; }
    public string? Currency { get; set; }
    public short Priority { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime Version { get; set; }
    public TaskMemberApiItem[]? Members { get; set; }
}

public class TaskMemberApiItem
{
    public long PersonID { get; set; }
    /// <summary>
    /// These are minutes recorded by this member alone, and RefreshTasksAsync reads them only for
    /// the current user.
    /// </summary>
    public int NumRecordedMinutes { get; set; }
}

public static class TaskStatusMapper
{
    public static string MapTaskStatus(short status)
    {
        // Any code outside 0 to 2, such as 5, maps to "unknown" instead of throwing.
        return status switch
        {
            0 => "open",
            1 => "completed",
            2 => "closed",
            _ => "unknown"
        };
    }
}
