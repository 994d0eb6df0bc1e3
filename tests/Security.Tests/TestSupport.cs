using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using RecorderLib.Data;

namespace Security.Tests;

/// <summary>A fresh PostgreSQL database on 127.0.0.1 for one test, dropped afterwards.</summary>
public sealed class TestDatabase : IDisposable
{
    /// <summary>The server the tests use; PG_TEST_SERVER overrides it.</summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("PG_TEST_SERVER")
        ?? "Host=127.0.0.1;Port=5432;Username=security;Password=security";

    public TestDatabase()
    {
        Name = "t_" + Guid.NewGuid().ToString("N");
        Execute($"CREATE DATABASE {Name}");
    }

    public string Name { get; }
    public string ConnectionString => $"{Server};Database={Name};Pooling=false";

    private static void Execute(string sql)
    {
        using var connection = new NpgsqlConnection($"{Server};Database=postgres;Pooling=false");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose() => Execute($"DROP DATABASE IF EXISTS {Name} WITH (FORCE)");
}

/// <summary>Media and services for the recorder tests.</summary>
public static class Media
{
    /// <summary>Runs FFmpeg to make a test clip at <paramref name="path"/> and returns the path.</summary>
    public static string Clip(string path, string input, string codec)
    {
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", $"-y -hide_banner -loglevel error {input} -t 2 {codec} -f mpegts \"{path}\"")
        { RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    /// <summary>Runs ffprobe with <paramref name="query"/> on <paramref name="path"/> and returns its trimmed answer.</summary>
    public static string Probe(string path, string query)
    {
        using var p = Process.Start(new ProcessStartInfo("ffprobe", $"-v error {query} -of csv=p=0 \"{path}\"") { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    public static string Video(string path) =>
        Clip(path, "-f lavfi -i testsrc=size=320x240:rate=15", "-c:v libx264 -preset ultrafast -pix_fmt yuv420p");

    public static string Audio(string path) => Clip(path, "-f lavfi -i sine=frequency=440:sample_rate=48000", "-c:a aac");

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A provider with the recorder's context on <paramref name="db"/>, migrated.</summary>
    public static ServiceProvider RecorderServices(TestDatabase db)
    {
        var services = new ServiceCollection()
            .AddDbContext<RecorderDbContext>(o => o.UseNpgsql(db.ConnectionString))
            .BuildServiceProvider();
        using var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<RecorderDbContext>().Database.Migrate();
        return services;
    }
}
