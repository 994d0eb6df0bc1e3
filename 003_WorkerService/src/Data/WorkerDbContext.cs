using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using WorkerService.Data.Entities;

namespace WorkerService.Data;

/// <summary>The worker's database: task cache and uploads, and the W012 anchor and stack tables, in snake_case.</summary>
public class WorkerDbContext : DbContext
{
    public WorkerDbContext(DbContextOptions<WorkerDbContext> options) : base(options)
    {
    }

    public DbSet<TaskCache> TaskCaches => Set<TaskCache>();
    public DbSet<TaskSession> TaskSessions => Set<TaskSession>();
    public DbSet<ChunkUpload> ChunkUploads => Set<ChunkUpload>();
    public DbSet<W012AnchorLeaf> W012AnchorLeaves => Set<W012AnchorLeaf>();
    public DbSet<W012AnchorChain> W012AnchorChains => Set<W012AnchorChain>();
    public DbSet<W012WorkStream> W012WorkStreams => Set<W012WorkStream>();
    public DbSet<W012AnchorSubmission> W012AnchorSubmissions => Set<W012AnchorSubmission>();
    public DbSet<W012StackSession> W012StackSessions => Set<W012StackSession>();
    public DbSet<W012StackPackage> W012StackPackages => Set<W012StackPackage>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(WorkerDbContext).Assembly);

        modelBuilder.Entity<TaskCache>(b =>
        {
            b.ToTable("task_cache");
            b.Property(t => t.Id).ValueGeneratedNever();
            b.Property(t => t.Name).HasMaxLength(500);
            b.Property(t => t.SiteName).HasMaxLength(255);
            b.Property(t => t.Currency).HasMaxLength(3);
            b.Property(t => t.Status).HasMaxLength(20);
        });
        modelBuilder.Entity<TaskSession>(b =>
        {
            b.ToTable("task_session");
            b.Property(s => s.Status).HasMaxLength(20);
            b.HasIndex(s => s.RecorderSessionId).IsUnique();
        });
        modelBuilder.Entity<ChunkUpload>(b =>
        {
            b.ToTable("chunk_upload");
            b.Property(c => c.Status).HasMaxLength(20);
            b.Property(c => c.MergeStatus).HasMaxLength(20);
            b.HasOne(c => c.TaskSession).WithMany(s => s.ChunkUploads).HasForeignKey(c => c.TaskSessionId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(c => new { c.TaskSessionId, c.RecorderChunkId }).IsUnique();
        });
        modelBuilder.Entity<W012AnchorSubmission>(b =>
        {
            b.ToTable("work_anchor_submission");
            b.Property(s => s.ChainKey).HasMaxLength(128);
            b.Property(s => s.ClientIdempotencyKey).HasMaxLength(64);
            b.Property(s => s.StreamAssetId).HasMaxLength(64);
            b.Property(s => s.MerkleRoot).HasMaxLength(128);
            b.Property(s => s.MerkleAlgorithm).HasMaxLength(16);
            b.Property(s => s.Status).HasMaxLength(16);
            b.Property(s => s.ClaimId).HasMaxLength(256);
            b.Property(s => s.ErrorCode).HasMaxLength(64);
            b.HasIndex(s => new { s.ChainKey, s.SequenceNumber }).IsUnique();
            b.HasIndex(s => s.ClientIdempotencyKey).IsUnique();
        });
        modelBuilder.Entity<W012StackSession>(b =>
        {
            b.ToTable("work_stack_session");
            b.Property(s => s.StreamAssetId).HasMaxLength(64);
            b.Property(s => s.WorkspaceId).HasMaxLength(256);
            b.Property(s => s.TaskRef).HasMaxLength(256);
            b.Property(s => s.Status).HasMaxLength(16);
            b.Property(s => s.DeviceId).HasMaxLength(64);
            b.HasIndex(s => s.RecorderSessionId).IsUnique();
        });
        modelBuilder.Entity<W012StackPackage>(b =>
        {
            b.ToTable("work_stack_package");
            b.Property(p => p.Role).HasMaxLength(1);
            b.Property(p => p.PackageId).HasMaxLength(128);
            b.Property(p => p.Status).HasMaxLength(16);
            b.HasOne(p => p.Session).WithMany(s => s.Packages).HasForeignKey(p => p.WorkStackSessionId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(p => new { p.WorkStackSessionId, p.Role }).IsUnique();
        });

        // The W012 configurations name their columns; every other column gets the same snake_case form.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entity.GetProperties())
            {
                if (property.GetColumnName() == property.Name)
                    property.SetColumnName(Regex.Replace(property.Name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant());
            }
        }
    }
}
