/*
 * Registers the legacy sign-in endpoints (status, login, logout) on the web app, choosing between
 * two route sets by the legacyBackend flag. When the flag is off, the same paths return fixed
 * answers: status gives a constant "disabled" snapshot, and login and logout answer 409. When it
 * is on, status reads AuthService and reshapes the result. Login checks and trims the username
 * before passing it to LegacyLoginService, and logout calls that service's Logout.
 */
using WorkerService.Services;

namespace WorkerService.LegacyAuth;

internal static class LegacyAuthRoutes
{
    public static WebApplication MapLegacyAuthRoutes(this WebApplication app, bool legacyBackend)
    {
        if (!legacyBackend)
        {
            MapDisabledRoutes(app);
            return app;
        }

        app.MapGet("/api/legacy-auth/status", async (AuthService auth) =>
            Results.Json(Shape(await auth.GetLegacyStatusAsync())));

        app.MapPost("/api/legacy-auth/login", async (
            LegacyLoginRequest request,
            LegacyLoginService login,
            HttpContext ctx) =>
        {
            // Only the username is trimmed below, so spaces around the password are passed through
            // as part of it.
            if (string.IsNullOrWhiteSpace(request.Username) ||
                string.IsNullOrWhiteSpace(request.Password))
            {
                return Results.BadRequest(new { error = "Username and password are required" });
            }

            var result = await login.LoginAsync(
                request.Username.Trim(), request.Password, ctx.RequestAborted);

            return result.Success
                ? Results.Json(new { status = "signed-in", result.UserName, result.Datacenter })
                : Results.Json(new { error = result.Error, code = result.ErrorCode },
                    statusCode: StatusCodes.Status401Unauthorized);
        });

        app.MapPost("/api/legacy-auth/logout", (LegacyLoginService login) =>
        {
            login.Logout();
            return Results.Json(new { status = "signed-out" });
        });

        return app;
    }

    private static void MapDisabledRoutes(WebApplication app)
    {
        // Its fields match Shape's output, so status responses have one schema whether the backend
        // is on or off.
        var snapshot = new { status = "disabled", UserName = (string?)null, Datacenter = (string?)null, expires = (DateTime?)null, Source = (string?)null };
        app.MapGet("/api/legacy-auth/status", () => Results.Json(snapshot));
        app.MapPost("/api/legacy-auth/login", Disabled);
        app.MapPost("/api/legacy-auth/logout", Disabled);
    }

    /// <summary>
    /// Shared by login and logout in disabled mode, returning 409 Conflict with a fixed error code.
    /// </summary>
    private static IResult Disabled()
        => Results.Json(new { error = "legacy-auth-disabled", status = "disabled" },
            statusCode: StatusCodes.Status409Conflict);

    private static object Shape(LegacyAuthView view)
        => new { status = view.Authenticated ? "signed-in" : "signed-out",
            view.UserName, view.Datacenter, expires = view.ExpiresAt, view.Source };
}
