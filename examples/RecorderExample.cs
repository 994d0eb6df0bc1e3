/*
 * Runs the recorder's session post-processing once against a PostgreSQL database. It applies
 * migrations and stores a completed session with a primary video, an overlay video and an audio
 * source, each with one two-second MPEG-TS chunk made by FFmpeg. It then runs SessionPostProcessor
 * with events printed and reads back the primary chunk's merged and audio paths. Each phase uses
 * its own DI scope, so the later read comes from the database and not from tracked entities.
 */
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using RecorderLib.Data;
using RecorderLib.Data.Entities;
using RecorderLib.Events;
using RecorderLib.Recording;
using Security.Stubs;

namespace Security.Examples;

/// <summary>
/// RecorderLib: migrate the recorder database, store a session whose primary, overlay and audio
/// chunks are short clips from the stand-in source, post-process it and print the stored paths.
/// </summary>
public static class RecorderExample
{
    public static async Task RunAsync()
    {
        // RECORDER_DB overrides the built-in local connection string.
        var connection = Environment.GetEnvironmentVariable("RECORDER_DB")
            ?? "Host=127.0.0.1;Port=5432;Database=security_recorder;Username=security;Password=security";
        // Only the DbContext is registered; SessionPostProcessor gets the scope factory from this
        // provider and creates its own contexts.
        await using var services = new ServiceCollection()
            .AddDbContext<RecorderDbContext>(o => o.UseNpgsql(connection))
            .BuildServiceProvider();
        var ffmpeg = new FfmpegHelper("ffmpeg");
        var dir = Directory.CreateTempSubdirectory("recorder-example").FullName;

        // Renders two seconds of the lavfi source to MPEG-TS, with -y to overwrite. Any non-zero
        // exit throws with FFmpeg's stderr, including -1 after the 60 s timeout or a failed start.
        string Clip(string name, LavfiRecordSource source, string codec)
        {
            var path = Path.Combine(dir, name);
            var result = ProcessHelper.Run(ffmpeg.FfmpegPath, $"-y {source.GetInputArgs(null)} -t 2 {codec} -f mpegts \"{path}\"", 60_000, true);
            if (result.ExitCode != 0) throw new InvalidOperationException(result.Stderr);
            return path;
        }

        int sessionId;
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();
            // Migrations run before any insert so the lowercase tables exist.
            await db.Database.MigrateAsync();
            var now = DateTime.UtcNow;
            // Sets the options whose results are printed at the end: overlay merge, audio merge
            // and the 32x variants.
            var session = new Session { Status = "completed", StartedAt = now, PostProcessingStatus = "pending",
                AutoMergeOverlay = true, AutoMergeAudio = true, Create32xSpeedup = true };
            var video = "-c:v libx264 -preset ultrafast -pix_fmt yuv420p";
            // Clip runs eagerly while the array is built, so all three files exist before saving.
            // Each chunk has only OriginalPath set and is marked processed.
            foreach (var (source, path) in new[]
            {
                (new SourceRecording { Session = session, SourceType = "video", IsPrimary = true, Status = "done" }, Clip("screen_0.ts", LavfiRecordSource.Video(), video)),
                (new SourceRecording { Session = session, SourceType = "video", IsOverlay = true, Status = "done" }, Clip("camera_0.ts", LavfiRecordSource.Video(), video)),
                (new SourceRecording { Session = session, SourceType = "audio", Status = "done" }, Clip("mic_0.ts", LavfiRecordSource.Audio(), "-c:a aac")),
            })
                db.Chunks.Add(new Chunk { Session = session, SourceRecording = source, OriginalPath = path, RecordedAt = now, IsProcessed = true });
            // One SaveChanges inserts session, sources and chunks in dependency order and fills
            // generated ids, so session.Id is valid afterwards.
            await db.SaveChangesAsync();
            sessionId = session.Id;
        }

        var bus = new RecorderEventBus();
        bus.OnEvent += e => Console.WriteLine($"event: {e.EventType}");
        var log = new CatalogLogger(NullLogger<CatalogLogger>.Instance);
        // Events reach the bus synchronously, so they are printed while processing runs, before
        // the final read.
        await new SessionPostProcessor(services.GetRequiredService<IServiceScopeFactory>(), bus, ffmpeg, log).ProcessSessionAsync(sessionId);

        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();
            var session = await db.Sessions.AsNoTracking().SingleAsync(s => s.Id == sessionId);
            // SingleAsync needs exactly one primary chunk in the session; here only one source
            // sets IsPrimary, and it has one chunk.
            var primary = await db.Chunks.AsNoTracking().SingleAsync(c => c.SessionId == sessionId && c.SourceRecording.IsPrimary);
            Console.WriteLine($"session {sessionId}: {session.PostProcessingStatus}");
            Console.WriteLine($"merged:             {primary.MergedPath}");
            Console.WriteLine($"merged 32x:         {primary.MergedSpeedupPath}");
            Console.WriteLine($"with audio:         {primary.WithAudioPath}");
            Console.WriteLine($"with audio 32x:     {primary.WithAudioSpeedupPath}");
        }
    }
}
