using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace WorkerService.Services;

/// <summary>The sign-in form's body.</summary>
public sealed record LegacyLoginRequest(string Username, string Password);

/// <summary>The outcome of a legacy sign-in: the user on success, the back end's error and code otherwise.</summary>
public sealed record LegacyLoginResult(bool Success, string? UserName, string? Datacenter, string? Error, string? ErrorCode);

/// <summary>The legacy sign-in state as the status route shows it.</summary>
public sealed record LegacyAuthView(bool Authenticated, string? UserName, string? Datacenter, DateTime? ExpiresAt, string? Source);

/// <summary>The signed-in legacy session, kept in memory.</summary>
public sealed record LegacySession(string Token, long UserId, string UserName, string Datacenter, DateTime ExpiresAt);

/// <summary>
/// Holds the legacy session and hands out task-server clients that carry its token.
/// Settings: <c>LegacyAuth:BaseUrl</c> (the sign-in back end) and <c>TaskServer:BaseUrl</c>.
/// </summary>
public sealed class AuthService
{
    public const string TaskServerUrlKey = "TaskServer:BaseUrl";
    private const string Source = "legacy";

    private readonly IHttpClientFactory _httpFactory;
    private readonly string _taskServerUrl;
    private LegacySession? _session;

    public AuthService(IHttpClientFactory httpFactory, IConfiguration configuration)
    {
        _httpFactory = httpFactory;
        _taskServerUrl = (configuration[TaskServerUrlKey] ?? "").TrimEnd('/') + "/";
    }

    /// <summary>The live session; an expired one counts as signed out.</summary>
    public LegacySession? Session
    {
        get => _session is { } s && s.ExpiresAt > DateTime.UtcNow ? s : null;
        set => _session = value;
    }

    public Task<LegacyAuthView> GetLegacyStatusAsync() => Task.FromResult(Session is { } s
        ? new LegacyAuthView(true, s.UserName, s.Datacenter, s.ExpiresAt, Source)
        : new LegacyAuthView(false, null, null, null, null));

    public Task<long?> GetCurrentUserIdAsync() => Task.FromResult(Session?.UserId);

    /// <summary>A client on the task server with the session's bearer token; null when signed out.</summary>
    public Task<HttpClient?> CreateAuthenticatedClientAsync()
    {
        if (Session is not { } s) return Task.FromResult<HttpClient?>(null);
        var client = _httpFactory.CreateClient();
        client.BaseAddress = new Uri(_taskServerUrl);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", s.Token);
        return Task.FromResult<HttpClient?>(client);
    }
}

/// <summary>
/// Signs in against the legacy back end: <c>POST {LegacyAuth:BaseUrl}/api/legacy/login</c> with
/// <c>{username, password}</c>, answered <c>{token, userId, userName, datacenter, expiresAt}</c> or
/// a 401 <c>{error, code}</c>.
/// </summary>
public sealed class LegacyLoginService
{
    public const string BaseUrlKey = "LegacyAuth:BaseUrl";

    private readonly IHttpClientFactory _httpFactory;
    private readonly AuthService _auth;
    private readonly string _baseUrl;

    public LegacyLoginService(IHttpClientFactory httpFactory, AuthService auth, IConfiguration configuration)
    {
        _httpFactory = httpFactory;
        _auth = auth;
        _baseUrl = (configuration[BaseUrlKey] ?? "").TrimEnd('/');
    }

    public async Task<LegacyLoginResult> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        using var http = _httpFactory.CreateClient();
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(_baseUrl + "/api/legacy/login", new { username, password }, ct);
        }
        catch (HttpRequestException ex)
        {
            return new LegacyLoginResult(false, null, null, $"Sign-in back end unreachable: {ex.Message}", "backend-unreachable");
        }

        using (response)
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            if (!response.IsSuccessStatusCode)
                return new LegacyLoginResult(false, null, null, Str(body, "error") ?? response.ReasonPhrase, Str(body, "code"));

            var session = new LegacySession(
                Str(body, "token") ?? "",
                body.GetProperty("userId").GetInt64(),
                Str(body, "userName") ?? username,
                Str(body, "datacenter") ?? "",
                body.GetProperty("expiresAt").GetDateTime().ToUniversalTime());
            _auth.Session = session;
            return new LegacyLoginResult(true, session.UserName, session.Datacenter, null, null);
        }
    }

    public void Logout() => _auth.Session = null;

    private static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
