/*
 * EF Core context for the recorder tables, with one DbSet per entity and keys, indexes and delete
 * behaviour set in OnModelCreating. After the relationships are configured, every table and column
 * name is lowercased from the CLR type or property name. That is why raw SQL, such as an index
 * filter, must use names like serverid.
 */
using Microsoft.EntityFrameworkCore;
using RecorderLib.Data.Entities;

namespace RecorderLib.Data;

/// <summary>The recorder's database: lowercase table and column names, as the migrations create them.</summary>
public class RecorderDbContext : DbContext
{
    public RecorderDbContext(DbContextOptions<RecorderDbContext> options) : base(options)
    {
    }

    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<SourceRecording> SourceRecordings => Set<SourceRecording>();
    public DbSet<Chunk> Chunks => Set<Chunk>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<Profile> Profiles => Set<Profile>();
    public DbSet<ProfileDevice> ProfileDevices => Set<ProfileDevice>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Chunk>(b =>
        {
            // The filter is raw SQL, so it names the lowercased column serverid; chunks without a
            // server id are left out of this index.
            b.HasIndex(c => c.ServerId).HasFilter("serverid IS NOT NULL");
            b.HasIndex(c => c.SessionId);
            b.HasIndex(c => c.SourceRecordingId);
            // Unique pair: a given source recording can hold each sequence number once, so (7, 3)
            // can exist only a single time.
            b.HasIndex(c => new { c.SourceRecordingId, c.Sequence }).IsUnique();
            b.HasOne(c => c.Session).WithMany(s => s.Chunks).HasForeignKey(c => c.SessionId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne(c => c.SourceRecording).WithMany(s => s.Chunks).HasForeignKey(c => c.SourceRecordingId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<Device>().HasIndex(d => new { d.Type, d.DeviceId }).IsUnique();
        modelBuilder.Entity<Profile>().HasIndex(p => p.Name).IsUnique();
        modelBuilder.Entity<ProfileDevice>(b =>
        {
            b.HasKey(pd => new { pd.ProfileId, pd.DeviceId });
            // jsonb is a PostgreSQL column type, matching the Npgsql provider that RecorderExample
            // configures.
            b.Property(pd => pd.Config).HasColumnType("jsonb");
            b.HasOne(pd => pd.Profile).WithMany(p => p.ProfileDevices).HasForeignKey(pd => pd.ProfileId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne(pd => pd.Device).WithMany(d => d.ProfileDevices).HasForeignKey(pd => pd.DeviceId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<Session>(b =>
        {
            b.HasIndex(s => s.Status);
            // SetNull keeps sessions when their profile is deleted, which needs ProfileId to be
            // nullable.
            b.HasOne(s => s.Profile).WithMany(p => p.Sessions).HasForeignKey(s => s.ProfileId).OnDelete(DeleteBehavior.SetNull);
        });
        modelBuilder.Entity<SourceRecording>(b =>
        {
            b.HasOne(sr => sr.Device).WithMany(d => d.SourceRecordings).HasForeignKey(sr => sr.DeviceId).OnDelete(DeleteBehavior.SetNull);
            b.HasOne(sr => sr.Session).WithMany(s => s.SourceRecordings).HasForeignKey(sr => sr.SessionId).OnDelete(DeleteBehavior.Cascade);
        });

        // Runs after the configuration above, so it covers every entity type, including the
        // ProfileDevice join. For example, SourceRecording becomes table sourcerecording and its
        // SourceRecordingId becomes column sourcerecordingid.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            entity.SetTableName(entity.ClrType.Name.ToLowerInvariant());
            foreach (var property in entity.GetProperties())
                property.SetColumnName(property.Name.ToLowerInvariant());
        }
    }
}
