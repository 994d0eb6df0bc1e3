using System;
using Microsoft.Extensions.Configuration;

namespace WorkerService.Auth;

/// <summary>
/// obdarex-work OAuth/session pins and configurable cid boundary settings.
/// ClientId, RedirectUri, and Scope remain fixed obdarex-work constants.
/// </summary>
public sealed class WorkOidcOptions
{
    public const string ClientId = "catalog-work-client";
    public const string RedirectUri = "http://localhost:53698/oidc/callback";
    public const string Scope = "openid profile";

    public const string CidBaseUrlKey = "Work:Cid:BaseUrl";
    public const string IssuerKey = "Work:Cid:Issuer";
    public const string AcceptedAudiencesKey = "Work:Cid:AcceptedAudiences";
    public const string MaxTokenAgeMinutesKey = "Work:Cid:MaxTokenAgeMinutes";
    public const string ConnectTimeoutKey = "Work:Cid:ConnectTimeoutSeconds";
    public const string RequestTimeoutKey = "Work:Cid:RequestTimeoutSeconds";
    public const string SessionLifetimeDaysKey = "Work:Session:LifetimeDays";

    private const string DevCidBaseUrl = "http://localhost:5100";

    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DefaultSessionLifetime = TimeSpan.FromDays(30);

    public string CidBaseUrl { get; }
    public string Issuer { get; }
    public TimeSpan ConnectTimeout { get; }
    public TimeSpan RequestTimeout { get; }
    public TimeSpan SessionLifetime { get; }

    /// <summary>
    /// Resolves every setting once at construction. A missing or blank URL value falls back to the
    /// local dev address in dev mode and to an empty string otherwise.
    /// </summary>
    public WorkOidcOptions(IConfiguration config, WorkerSettings settings)
    {
        CidBaseUrl = Trim(config[CidBaseUrlKey]) ?? (settings.IsDevMode ? DevCidBaseUrl : "");
        Issuer = Trim(config[IssuerKey]) ?? (settings.IsDevMode ? DevCidBaseUrl : "");
        // A value that is not a number, or is zero or negative, takes the default. For example "0"
        // gives 5 seconds and "2.5" gives 2.5 seconds.
        ConnectTimeout = Seconds(config[ConnectTimeoutKey], DefaultConnectTimeout);
        RequestTimeout = Seconds(config[RequestTimeoutKey], DefaultRequestTimeout);
        SessionLifetime = Days(config[SessionLifetimeDaysKey], DefaultSessionLifetime);
    }

    /// <summary>
    /// double.TryParse uses the current culture, so the decimal separator depends on the host's
    /// locale.
    /// </summary>
    private static TimeSpan Seconds(string? value, TimeSpan fallback)
        => double.TryParse(value, out var s) && s > 0 ? TimeSpan.FromSeconds(s) : fallback;

    /// <summary>
    /// Parses the same way as Seconds: "7" gives 7 days and "-1" gives the 30-day default.
    /// </summary>
    private static TimeSpan Days(string? value, TimeSpan fallback)
        => double.TryParse(value, out var d) && d > 0 ? TimeSpan.FromDays(d) : fallback;

    /// <summary>
    /// Returns null for blank input so the caller's ?? fallback applies. TrimEnd strips every
    /// trailing slash, so "a//" becomes "a".
    /// </summary>
    private static string? Trim(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value!.TrimEnd('/');
}
