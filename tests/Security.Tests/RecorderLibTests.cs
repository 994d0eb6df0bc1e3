/*
 * Integration tests for the recorder library against a PostgreSQL database from TestDatabase and
 * the ffmpeg executable. They cover the schema migrations and delete behaviour, ChunkService
 * queries and processing updates, session post-processing of overlay and audio merges, and live
 * video and audio preview over WebSockets. Seed and PendingSession fill a fresh database with
 * sessions, sources and chunk files; the post-processing tests pass the pending session id to
 * SessionPostProcessor and then read the results back through a new scope. SocketServer hosts a
 * loopback WebSocket route that is also used by ModuleIpcTests.
 */
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RecorderLib.Data;
using RecorderLib.Data.Entities;
using RecorderLib.Events;
using RecorderLib.Models;
using RecorderLib.Recording;
using RecorderLib.Services;
using Security.Stubs;

namespace Security.Tests;

public class RecorderLibTests
{
    /// <summary>
    /// One helper shared by every test, running the executable named "ffmpeg".
    /// </summary>
    private static readonly FfmpegHelper Ffmpeg = new("ffmpeg");

    /// <summary>
    /// Each call opens a new context on the test database; callers dispose it.
    /// </summary>
    private static RecorderDbContext Context(TestDatabase db) =>
        new(new DbContextOptionsBuilder<RecorderDbContext>().UseNpgsql(db.ConnectionString).Options);

    [Fact]
    public void Migrations_build_the_full_model_on_an_empty_database()
    {
        using var db = new TestDatabase();
        using var ctx = Context(db);
        // Migrate on an empty database applies every migration in order.
        ctx.Database.Migrate();

        // Lists the applied migrations exactly, so adding a migration means adding its name here.
        Assert.Equal(["20260127070058_InitialSchema", "20260127113608_AddPostProcessingStatus"], ctx.Database.GetAppliedMigrations());

        var profile = new Profile { Name = "default" };
        var device = new Device { Type = "camera", DeviceId = "cam0", Name = "Camera" };
        ctx.ProfileDevices.Add(new ProfileDevice { Profile = profile, Device = device, Config = """{"fps":30}""" });
        var session = new Session { Profile = profile, Status = "recording", StartedAt = DateTime.UtcNow };
        var source = new SourceRecording { Session = session, Device = device, SourceType = "video", Status = "done" };
        ctx.Chunks.Add(new Chunk { Session = session, SourceRecording = source, RecordedAt = DateTime.UtcNow });
        ctx.SaveChanges();
        // The session was saved without a PostProcessingStatus and reads back as "none".
        Assert.Equal("none", ctx.Sessions.AsNoTracking().Single().PostProcessingStatus);

        // A second chunk that repeats the session, source and default Sequence must be rejected on
        // save.
        ctx.Chunks.Add(new Chunk { Session = session, SourceRecording = source, RecordedAt = DateTime.UtcNow });
        Assert.Throws<DbUpdateException>(() => ctx.SaveChanges());
        // Drops the rejected chunk from the tracker; otherwise the next SaveChanges would try to
        // insert it again and fail.
        ctx.ChangeTracker.Clear();

        // Removing the profile and device must null the references on the session and source
        // recording rather than delete those rows.
        ctx.Profiles.Remove(ctx.Profiles.Single());
        ctx.Devices.Remove(ctx.Devices.Single());
        ctx.SaveChanges();
        Assert.Null(ctx.Sessions.AsNoTracking().Single().ProfileId);
        Assert.Null(ctx.SourceRecordings.AsNoTracking().Single().DeviceId);
        // Removing the session must take its chunks with it.
        ctx.Sessions.Remove(ctx.Sessions.Single());
        ctx.SaveChanges();
        Assert.Empty(ctx.Chunks);
    }

    /// <summary>
    /// Builds one completed session with a primary video source holding the given number of chunks,
    /// each backed by a real file in dir, plus an audio source with one failed chunk that has no
    /// file. Video chunks are added in descending sequence, so any ascending order seen later comes
    /// from the service, not from insert order.
    /// </summary>
    private static (Session Session, SourceRecording Source) Seed(RecorderDbContext ctx, int chunks, string dir)
    {
        var session = new Session { Status = "completed", StartedAt = DateTime.UtcNow };
        var source = new SourceRecording { Session = session, SourceType = "video", Status = "done", IsPrimary = true };
        var other = new SourceRecording { Session = session, SourceType = "audio", Status = "done" };
        for (var i = chunks - 1; i >= 0; i--)
        {
            var original = Path.Combine(dir, $"c{i}.ts");
            File.WriteAllText(original, "x");
            ctx.Chunks.Add(new Chunk { Session = session, SourceRecording = source, Sequence = i, OriginalPath = original,
                RecordedAt = DateTime.UtcNow.AddSeconds(i), IsOriginalAvailable = true });
        }
        // The failed audio chunk appears in listings but is left out of the pending-processing and
        // unuploaded counts checked below.
        ctx.Chunks.Add(new Chunk { Session = session, SourceRecording = other, Sequence = 0, RecordedAt = DateTime.UtcNow, IsFailed = true });
        ctx.SaveChanges();
        return (session, source);
    }

    [Fact]
    public async Task Chunk_service_lists_gets_and_updates_chunks()
    {
        using var db = new TestDatabase();
        var dir = Media.TempDir();
        await using var ctx = Context(db);
        ctx.Database.Migrate();
        var (session, source) = Seed(ctx, 3, dir);
        // Clears tracked entities so the service reads rows back from the database instead of
        // reusing the seeded objects.
        ctx.ChangeTracker.Clear();
        var service = new ChunkService(ctx, ModuleIpcTests.Log);

        var listed = await service.ListBySessionAsync(session.Id);
        // Video chunks come back in sequence order despite the reverse inserts, with the audio
        // chunk after them.
        Assert.Equal([0, 1, 2, 0], listed.Select(c => c.Sequence));
        Assert.Equal([0, 1, 2], (await service.GetBySourceRecordingAsync(source.Id)).Select(c => c.Sequence));
        var first = listed[0];
        var got = (await service.GetAsync(first.Id))!;
        Assert.Equal((session.Id, source.Id), (got.Session.Id, got.SourceRecording.Id));
        // An unknown id gives null rather than an exception.
        Assert.Null(await service.GetAsync(-1));

        // Three each: the three unprocessed, unuploaded video chunks; the failed audio chunk
        // counts in neither.
        Assert.Equal(3, (await service.GetPendingProcessingAsync()).Count);
        Assert.Equal(3, (await service.GetUnuploadedAsync()).Count);
        // Giving a chunk a server id removes it from the unuploaded list (3 to 2); an unknown id
        // returns null.
        Assert.Equal(7, (await service.SetServerIdAsync(first.Id, 7))!.ServerId);
        Assert.Null(await service.SetServerIdAsync(-1, 7));
        Assert.Equal(2, (await service.GetUnuploadedAsync()).Count);

        var added = await service.SaveAsync(new Chunk { SessionId = session.Id, SourceRecordingId = source.Id, Sequence = 3, RecordedAt = DateTime.UtcNow });
        Assert.NotEqual(0, added.Id);
        Assert.Equal(4, (await service.GetBySourceRecordingAsync(source.Id)).Count);

        // MergedPath points at a file that exists and MergedSpeedupPath at one that does not. The
        // clear call nulls only the missing path and returns true; the second call finds nothing
        // to change and returns false. The test and the service share ctx, so tracked shows the
        // change.
        var merged = Path.Combine(dir, "m.ts");
        File.WriteAllText(merged, "m");
        var tracked = await ctx.Chunks.FindAsync(first.Id);
        tracked!.MergedPath = merged;
        tracked.MergedSpeedupPath = Path.Combine(dir, "gone.ts");
        await ctx.SaveChangesAsync();
        Assert.True(await service.ClearMissingMergedPathsAsync(first.Id));
        Assert.Equal((merged, null), (tracked.MergedPath, tracked.MergedSpeedupPath));
        Assert.False(await service.ClearMissingMergedPathsAsync(first.Id));

        // Delete removes the row and the merged and original files; deleting the same id again
        // returns false.
        Assert.True(await service.DeleteAsync(first.Id));
        Assert.False(File.Exists(merged));
        Assert.False(File.Exists(first.OriginalPath));
        Assert.False(await service.DeleteAsync(first.Id));
    }

    [Fact]
    public async Task Chunk_processing_updates_leave_null_fields_and_delete_the_original_after_saving()
    {
        using var db = new TestDatabase();
        var dir = Media.TempDir();
        await using var ctx = Context(db);
        ctx.Database.Migrate();
        Seed(ctx, 1, dir);
        // Only the video chunk has an original file; the audio chunk's OriginalPath is null.
        var chunk = ctx.Chunks.Single(c => c.OriginalPath != null);
        var service = new ChunkService(ctx, ModuleIpcTests.Log);

        // Setting ProcessedPath also marks the chunk processed.
        await service.UpdateProcessingStatusAsync(chunk.Id, new ChunkProcessingUpdate { ProcessedPath = "p.ts", DurationSeconds = 2.5 });
        Assert.Equal(("p.ts", true, 2.5), (chunk.ProcessedPath, chunk.IsProcessed, chunk.DurationSeconds!.Value));

        // Fields left null in an update keep their old values, so ProcessedPath stays "p.ts"; a
        // thumbnail path also sets IsThumbnailGenerated.
        await service.UpdateProcessingStatusAsync(chunk.Id, new ChunkProcessingUpdate { ThumbnailPath = "t.jpg", IsFailed = true, FailReason = "bad" });
        Assert.Equal(("p.ts", "t.jpg", true, true, "bad"), (chunk.ProcessedPath, chunk.ThumbnailPath, chunk.IsThumbnailGenerated, chunk.IsFailed, chunk.FailReason));

        var original = chunk.OriginalPath!;
        // DeleteOriginal removes the file and clears OriginalPath and IsOriginalAvailable;
        // IsFailed = false also clears FailReason.
        await service.UpdateProcessingStatusAsync(chunk.Id, new ChunkProcessingUpdate { DeleteOriginal = true, IsFailed = false });
        Assert.False(File.Exists(original));
        Assert.Equal((null, false, null), (chunk.OriginalPath, chunk.IsOriginalAvailable, chunk.FailReason));
        // Reads the row afresh to prove the cleared path was saved, not just changed in memory.
        ctx.ChangeTracker.Clear();
        Assert.Null(ctx.Chunks.Single(c => c.Id == chunk.Id).OriginalPath);

        // A save that fails leaves the original file in place.
        var keep = Path.Combine(dir, "keep.ts");
        File.WriteAllText(keep, "k");
        var row = ctx.Chunks.Single(c => c.Id == chunk.Id);
        row.OriginalPath = keep;
        ctx.SaveChanges();
        // An over-long WaveformPath on the tracked row makes the service's next save throw
        // DbUpdateException.
        row.WaveformPath = new string('w', 600);
        await Assert.ThrowsAsync<DbUpdateException>(() => service.UpdateProcessingStatusAsync(chunk.Id, new ChunkProcessingUpdate { DeleteOriginal = true }));
        Assert.True(File.Exists(keep));
    }

    /// <summary>A session pending post-processing: screen, overlay and one microphone per entry of
    /// <paramref name="audioDelays"/>, recorded that many seconds after the screen.</summary>
    internal static async Task<int> PendingSession(IServiceProvider services, string dir, bool brokenOverlay = false, double[]? audioDelays = null, int sequences = 1)
    {
        // The scope disposes its context once seeding is done; only the session id is returned.
        using var scope = services.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();
        var now = DateTime.UtcNow;
        var session = new Session { Status = "completed", StartedAt = now, PostProcessingStatus = "pending",
            AutoMergeOverlay = true, AutoMergeAudio = true, Create32xSpeedup = true };
        // Each entry holds a source, a function that writes the clip file for sequence n, and the
        // delay in seconds added to RecordedAt. With brokenOverlay the overlay files hold bytes
        // that are not video, so the overlay merge fails.
        var sources = new List<(SourceRecording, Func<int, string>, double)>
        {
            (new SourceRecording { Session = session, SourceType = "video", IsPrimary = true, Status = "done" }, n => Media.Video(Path.Combine(dir, $"primary_{n}.ts")), 0),
            (new SourceRecording { Session = session, SourceType = "video", IsOverlay = true, Status = "done" },
                n => brokenOverlay ? WriteGarbage(Path.Combine(dir, $"overlay_{n}.ts")) : Media.Video(Path.Combine(dir, $"overlay_{n}.ts")), 0),
        };
        // Without audioDelays there is one microphone with no delay; the index i keeps each
        // microphone's file names apart.
        sources.AddRange((audioDelays ?? [0]).Select((delay, i) =>
            (new SourceRecording { Session = session, SourceType = "audio", Status = "done" }, (Func<int, string>)(n => Media.Audio(Path.Combine(dir, $"audio{i}_{n}.ts"))), delay)));
        // Every source gets one chunk per sequence, already processed and with its original
        // available, so post-processing has all it needs.
        foreach (var (source, clip, delay) in sources)
            for (var n = 0; n < sequences; n++)
                ctx.Chunks.Add(new Chunk { Session = session, SourceRecording = source, Sequence = n, OriginalPath = clip(n),
                    RecordedAt = now.AddSeconds(delay), IsProcessed = true, IsOriginalAvailable = true });
        await ctx.SaveChangesAsync();
        return session.Id;
    }

    private static string WriteGarbage(string path)
    {
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("not a video"));
        return path;
    }

    [Fact]
    public async Task Post_processing_merges_overlay_and_audio_with_32x_versions()
    {
        using var db = new TestDatabase();
        await using var services = Media.RecorderServices(db);
        // The event list is locked on each write and when read, because the recovery test reads it
        // while background processing may still be running.
        var bus = new RecorderEventBus();
        var events = new List<RecorderEvent>();
        bus.OnEvent += e => { lock (events) events.Add(e); };
        var id = await PendingSession(services, Media.TempDir());

        // ProcessSessionAsync runs the whole session before returning, so results can be read at
        // once.
        await new SessionPostProcessor(services.GetRequiredService<IServiceScopeFactory>(), bus, Ffmpeg, ModuleIpcTests.Log).ProcessSessionAsync(id);

        using var scope = services.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();
        var session = ctx.Sessions.Single(s => s.Id == id);
        Assert.Equal(("completed", null), (session.PostProcessingStatus, session.PostProcessingError));
        Assert.NotNull(session.PostProcessedAt);
        var primary = ctx.Chunks.Include(c => c.SourceRecording).Single(c => c.SourceRecording.IsPrimary);
        // Four outputs are expected: the overlay merge, its 32x version, the audio merge and its
        // 32x version, each a non-empty file.
        foreach (var path in new[] { primary.MergedPath, primary.MergedSpeedupPath, primary.WithAudioPath, primary.WithAudioSpeedupPath })
            Assert.True(path != null && File.Exists(path) && new FileInfo(path).Length > 0, path);
        // The merged file is named after the original with "_merged" added.
        Assert.EndsWith("primary_0_merged.ts", primary.MergedPath);
        // No "*.tmp.*" working files may be left beside the outputs.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(primary.MergedPath)!, "*.tmp.*"));

        // With a single primary chunk there is exactly one merge event and one audio-merge event
        // between start and completion.
        Assert.Equal(["session-post-processing-started", "chunk-merged", "chunk-audio-merged", "session-post-processing-completed"],
            events.Select(e => e.EventType));
        var mergedEvent = Assert.IsType<RecorderEvent.ChunkMerged>(events[1]);
        Assert.Equal((primary.Id, primary.MergedPath, primary.MergedSpeedupPath), (mergedEvent.ChunkId, mergedEvent.MergedPath, mergedEvent.MergedSpeedupPath));
    }

    [Theory]
    [InlineData(new[] { 0.5 })]
    [InlineData(new[] { 0.0, 0.5 })]
    public async Task Post_processing_delays_a_later_microphone_and_mixes_two(double[] audioDelays)
    {
        using var db = new TestDatabase();
        await using var services = Media.RecorderServices(db);
        var id = await PendingSession(services, Media.TempDir(), audioDelays: audioDelays);

        await new SessionPostProcessor(services.GetRequiredService<IServiceScopeFactory>(), new RecorderEventBus(), Ffmpeg, ModuleIpcTests.Log).ProcessSessionAsync(id);

        using var scope = services.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();
        var session = ctx.Sessions.Single(s => s.Id == id);
        Assert.Equal(("completed", null), (session.PostProcessingStatus, session.PostProcessingError));
        var primary = ctx.Chunks.Single(c => c.SourceRecording.IsPrimary);
        // Probing the audio merge for audio streams must report one.
        Assert.Contains("audio", Media.Probe(primary.WithAudioPath!, "-select_streams a -show_entries stream=codec_type"));
        Assert.True(File.Exists(primary.WithAudioSpeedupPath));
    }

    [Fact]
    public async Task Post_processing_names_each_merge_after_its_1fps_file_when_no_original_is_kept()
    {
        using var db = new TestDatabase();
        await using var services = Media.RecorderServices(db);
        // Two sequences per source. For every video chunk, primary and overlay, a 1fps file is
        // written beside the original and the original is deleted. Post-processing must then take
        // the 1fps file as input and name its outputs after it, e.g. "primary_0_1fps_merged.ts".
        var id = await PendingSession(services, Media.TempDir(), sequences: 2);
        using (var scope = services.CreateScope())
        {
            var ctx = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();
            var chunks = new ChunkService(ctx, ModuleIpcTests.Log);
            foreach (var chunk in ctx.Chunks.Where(c => c.SourceRecording.SourceType == "video").ToList())
                await chunks.UpdateProcessingStatusAsync(chunk.Id, new ChunkProcessingUpdate
                    { OneFpsPath = Media.Video(chunk.OriginalPath!.Replace(".ts", "_1fps.ts")), DeleteOriginal = true });
        }

        await new SessionPostProcessor(services.GetRequiredService<IServiceScopeFactory>(), new RecorderEventBus(), Ffmpeg, ModuleIpcTests.Log).ProcessSessionAsync(id);

        using var read = services.CreateScope();
        var primary = read.ServiceProvider.GetRequiredService<RecorderDbContext>().Chunks
            .Where(c => c.SourceRecording.IsPrimary).OrderBy(c => c.Sequence).ToList();
        Assert.Equal([("primary_0_1fps_merged.ts", "primary_0_1fps_audio.ts"), ("primary_1_1fps_merged.ts", "primary_1_1fps_audio.ts")],
            primary.Select(c => (Path.GetFileName(c.MergedPath), Path.GetFileName(c.WithAudioPath))));
    }

    [Fact]
    public async Task Post_processing_records_a_failed_merge_and_recovery_picks_up_pending_sessions()
    {
        using var db = new TestDatabase();
        await using var services = Media.RecorderServices(db);
        var bus = new RecorderEventBus();
        var events = new List<RecorderEvent>();
        bus.OnEvent += e => { lock (events) events.Add(e); };
        var processor = new SessionPostProcessor(services.GetRequiredService<IServiceScopeFactory>(), bus, Ffmpeg, ModuleIpcTests.Log);
        // The broken session is pending; a second session is left "processing" as if interrupted,
        // and a third is "none" and must be ignored.
        var broken = await PendingSession(services, Media.TempDir(), brokenOverlay: true);
        using (var scope = services.CreateScope())
        {
            var ctx = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();
            ctx.Sessions.AddRange(
                new Session { Status = "completed", StartedAt = DateTime.UtcNow, PostProcessingStatus = "processing" },
                new Session { Status = "completed", StartedAt = DateTime.UtcNow, PostProcessingStatus = "none" });
            await ctx.SaveChangesAsync();
        }

        // This call does not wait for the work to finish, so the loop below polls for the result.
        await processor.ProcessPendingSessionsAsync();

        Session[] sessions = [];
        // Up to 120 polls 500 ms apart, about 60 seconds, stopping once no session is pending or
        // processing.
        for (var i = 0; i < 120 && (sessions.Length == 0 || sessions.Any(s => s.PostProcessingStatus is "pending" or "processing")); i++)
        {
            await Task.Delay(500);
            using var scope = services.CreateScope();
            sessions = await scope.ServiceProvider.GetRequiredService<RecorderDbContext>().Sessions.AsNoTracking().OrderBy(s => s.Id).ToArrayAsync();
        }
        // Ordered by id: the broken session and the interrupted one both end "completed", and the
        // "none" session is left alone.
        Assert.Equal(["completed", "completed", "none"], sessions.Select(s => s.PostProcessingStatus));
        // A failed overlay merge is recorded as an error text while the session still completes.
        Assert.StartsWith("Overlay merge failed for chunk", sessions[0].PostProcessingError);
        lock (events)
        {
            Assert.Contains(events, e => e is RecorderEvent.ChunkMergeFailed f && f.SessionId == broken);
            // The audio merge for the same session still runs after its overlay merge failed.
            Assert.Contains(events, e => e is RecorderEvent.ChunkAudioMerged a && a.SessionId == broken);
        }
    }

    /// <summary>A loopback WebSocket server whose one route hands the socket to <paramref name="serve"/>.</summary>
    internal static async Task<WebApplication> SocketServer(Func<WebSocket, CancellationToken, Task> serve, string path = "/ws")
    {
        // Port 0 lets the system pick a free port; app.Urls reports the one chosen, and clearing
        // logging keeps test output quiet.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        app.Map(path, async (HttpContext context) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await serve(socket, context.RequestAborted);
            // If serve returns with the socket still open, the server closes it normally so the
            // client sees a close frame.
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        });
        await app.StartAsync();
        return app;
    }

    private static async Task<ClientWebSocket> Connect(WebApplication app)
    {
        var client = new ClientWebSocket();
        // Swaps the scheme to ws and always uses "/ws", so this only reaches servers on the
        // default path.
        await client.ConnectAsync(new Uri(app.Urls.First().Replace("http", "ws") + "/ws"), CancellationToken.None);
        return client;
    }

    /// <summary>
    /// One receive with a timeout into a 256 KiB buffer; only the bytes received are returned, and
    /// a longer message arrives over several calls.
    /// </summary>
    private static async Task<(WebSocketReceiveResult Result, byte[] Data)> Receive(WebSocket socket, int seconds = 20)
    {
        var buffer = new byte[256 * 1024];
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        var result = await socket.ReceiveAsync(buffer, cts.Token);
        return (result, buffer[..result.Count]);
    }

    /// <summary>Reads until the stream ends: a close frame, or the connection dropped by the server.</summary>
    private static async Task Ended(WebSocket socket)
    {
        try
        {
            // A WebSocketException counts as the server dropping the connection; either way the
            // socket must no longer be open.
            while ((await Receive(socket)).Result.MessageType != WebSocketMessageType.Close) { }
        }
        catch (WebSocketException) { }
        Assert.NotEqual(WebSocketState.Open, socket.State);
    }

    [Fact]
    public async Task Live_preview_streams_video_and_reports_audio_levels()
    {
        using var preview = new LivePreviewManager(Ffmpeg, ModuleIpcTests.Log);
        await using var app = await SocketServer((socket, ct) => preview.StreamVideoToWebSocketAsync(socket, ct));

        preview.StartVideoPreview(LavfiRecordSource.Video());
        Assert.True(preview.IsVideoLive);
        using var client = await Connect(app);
        var (result, data) = await Receive(client);
        Assert.Equal(WebSocketMessageType.Binary, result.MessageType);
        // The first byte of the video stream must be 0x47, the MPEG transport stream sync byte.
        Assert.Equal(0x47, data[0]);
        preview.StopVideoPreview();
        Assert.False(preview.IsVideoLive);
        // Stopping the preview must end the client's stream.
        await Ended(client);

        var levels = new TaskCompletionSource<AudioLevels>();
        preview.OnAudioLevels += l => levels.TrySetResult(l);
        preview.StartAudioPreview(LavfiRecordSource.Audio());
        var level = await levels.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.InRange(level.Rms, 0f, 1f);
        Assert.NotNull(preview.GetLastAudioLevels());
        // Starting the audio preview again while it runs restarts it; new levels after the pause
        // show the restarted preview is reporting.
        preview.StartAudioPreview(LavfiRecordSource.Audio(), 0.5f);
        await Task.Delay(3000);
        var restarted = new TaskCompletionSource<AudioLevels>();
        preview.OnAudioLevels += l => restarted.TrySetResult(l);
        await restarted.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(preview.IsAudioLive);
        preview.StopAudioPreview();
        Assert.False(preview.IsAudioLive);
        // Stopping the audio preview also clears the last stored levels.
        Assert.Null(preview.GetLastAudioLevels());
        // With no video preview live, streaming throws InvalidOperationException, surfaced here
        // through GetResult.
        Assert.Throws<InvalidOperationException>(() => preview.StreamVideoToWebSocketAsync(client, CancellationToken.None).GetAwaiter().GetResult());
    }

    [Fact]
    public async Task Live_stream_follows_the_recording_across_chunk_rotation()
    {
        var recordings = new RecordingManager(Ffmpeg, ModuleIpcTests.Log);
        var streams = new LiveVideoStreamManager(Ffmpeg, recordings, ModuleIpcTests.Log);
        // Every connection asks for source recording 1, which the test starts below.
        await using var app = await SocketServer((socket, ct) => streams.StreamToWebSocketAsync(socket, 1, ct));

        using (var inactive = await Connect(app))
        {
            // Before recording starts, the server closes the socket with "Source recording is not
            // active".
            var (closed, _) = await Receive(inactive);
            Assert.Equal((WebSocketMessageType.Close, "Source recording is not active"), (closed.MessageType, inactive.CloseStatusDescription));
        }

        var source = new SourceRecording { Id = 1, BasePath = Media.TempDir(), SourceType = "video" };
        // Three-second chunks make the recording rotate to a new file quickly.
        recordings.StartSourceRecording(source, LavfiRecordSource.Video(), chunkDurationSeconds: 3);
        try
        {
            using var client = await Connect(app);
            var sawVideo = false;
            var sawRestart = false;
            using (var second = await Connect(app))
            {
                // While the first client is streaming, a second connection for the same source is
                // closed at once.
                var (refused, _) = await Receive(second);
                Assert.Equal((WebSocketMessageType.Close, "Stream already active for this source"), (refused.MessageType, second.CloseStatusDescription));
            }
            // Up to 2000 receives of 30 seconds each, until both binary video data and a
            // "stream-restart" text message have arrived.
            for (var i = 0; i < 2000 && !(sawVideo && sawRestart); i++)
            {
                var (result, data) = await Receive(client, 30);
                sawVideo |= result.MessageType == WebSocketMessageType.Binary && data.Length > 0;
                sawRestart |= result.MessageType == WebSocketMessageType.Text && Encoding.UTF8.GetString(data) == "stream-restart";
            }
            Assert.True(sawVideo && sawRestart, $"video {sawVideo}, restart {sawRestart}");
            // At least two chunk files on disk show that a rotation really took place.
            Assert.True(Directory.GetFiles(source.BasePath!, "chunk_*.ts").Length >= 2);
        }
        finally
        {
            // Stops the recording in finally, so it does not keep running after a failed
            // assertion.
            recordings.StopSourceRecording(1);
        }
    }
}
