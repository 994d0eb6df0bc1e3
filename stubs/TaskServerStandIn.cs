// Stand-in for the task server and its legacy sign-in back end (a sign-in service: a plain stand-in).
// Users and tasks come from data.json; sign-in hands out a bearer token kept in memory, and
// GET api/mail/tasks answers a valid token only.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Security.Stubs;

public sealed class TaskServerStandIn
{
    public sealed record User(long Id, string Username, string Password, string Name, string Datacenter);

    private readonly object _lock = new();
    private readonly List<User> _users;
    /// <summary>The server's tasks, in the task API's item shape.</summary>
    private readonly List<JsonObject> _tasks;
    private readonly Dictionary<string, (User User, DateTime ExpiresAt)> _sessions = new(StringComparer.Ordinal);

    public TaskServerStandIn(string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        _users = data["users"].Deserialize<List<User>>(JsonSerializerOptions.Web)!;
        _tasks = data["tasks"]!.AsArray().Select(t => t!.AsObject()).ToList();
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/api/legacy/login", (LoginBody body) =>
        {
            var user = _users.FirstOrDefault(u => u.Username == body.Username && u.Password == body.Password);
            if (user is null)
                return Results.Json(new { error = "Invalid username or password", code = "invalid-credentials" }, statusCode: 401);
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var expiresAt = DateTime.UtcNow.AddHours(8);
            lock (_lock) _sessions[token] = (user, expiresAt);
            return Results.Json(new { token, userId = user.Id, userName = user.Name, datacenter = user.Datacenter, expiresAt });
        });

        app.MapGet("/api/mail/tasks", (HttpRequest request, bool? includeData, bool? openOnly, int? perPage) =>
        {
            var header = request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
            lock (_lock)
            {
                if (!_sessions.TryGetValue(token, out var session) || session.ExpiresAt <= DateTime.UtcNow)
                    return Results.Json(new { error = "unauthorized" }, statusCode: 401);
                var items = _tasks
                    .Where(t => openOnly != true || (int?)t["Status"] == 0)
                    .Take(perPage ?? 50)
                    .Select(t =>
                    {
                        var item = t.DeepClone().AsObject();
                        if (includeData != true) item.Remove("Members");
                        return item;
                    })
                    .ToList();
                return Results.Json(new { TotalCount = items.Count, Items = items });
            }
        });
    }

    public sealed record LoginBody(string? Username, string? Password);
}
