/*
 * Routes plain string logging to an injected ILogger at four levels, and each call writes one
 * message.
 */
using Microsoft.Extensions.Logging;

namespace Catalog.Dashboard;

/// <summary>The catalog modules' plain string logger, written through Microsoft.Extensions.Logging.</summary>
public sealed class CatalogLogger
{
    private readonly ILogger _logger;

    public CatalogLogger(ILogger<CatalogLogger> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The message is passed as the value of a fixed {Message} template, so any braces in it are
    /// not read as placeholders.
    /// </summary>
    public void Debug(string message) => _logger.LogDebug("{Message}", message);

    public void Info(string message) => _logger.LogInformation("{Message}", message);

    public void Warn(string message) => _logger.LogWarning("{Message}", message);

    public void Error(string message) => _logger.LogError("{Message}", message);
}
