/*
 * Maps the leaf entity onto work_anchor_leaf with a long key, required hash, variant and path
 * columns, and four indexes. The unique index over stream, recorder session, recorder chunk and
 * variant allows one hashed file per chunk and variant. Re-recording a hash for an existing
 * combination must therefore update the row rather than insert. The other indexes cover lookups by
 * recorder session, by anchor claim id, and by stream and device in id order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WorkerService.Data.Entities;

namespace WorkerService.Data.Configurations;

public sealed class W012AnchorLeafConfiguration : IEntityTypeConfiguration<W012AnchorLeaf>
{
    public void Configure(EntityTypeBuilder<W012AnchorLeaf> entity)
    {
        entity.ToTable("work_anchor_leaf");
        // The long Id key is treated by EF Core convention as database-generated on insert.
        entity.HasKey(e => e.Id);
        entity.Property(e => e.Id).HasColumnName("id");
        entity.Property(e => e.WorkspaceId).HasColumnName("workspace_id").HasMaxLength(256).IsRequired();
        entity.Property(e => e.StreamAssetId).HasColumnName("stream_asset_id").HasMaxLength(64).IsRequired();
        entity.Property(e => e.RecorderSessionId).HasColumnName("recorder_session_id");
        entity.Property(e => e.RecorderChunkId).HasColumnName("recorder_chunk_id");
        entity.Property(e => e.Variant).HasColumnName("variant").HasMaxLength(32).IsRequired();
        entity.Property(e => e.Sha512Hex).HasColumnName("sha512_hex").HasMaxLength(128).IsRequired();
        entity.Property(e => e.FileBytes).HasColumnName("file_bytes");
        // FilePath is required but has no length cap, so it maps to the provider's unbounded text
        // type.
        entity.Property(e => e.FilePath).HasColumnName("file_path").IsRequired();
        entity.Property(e => e.RecordedAt).HasColumnName("recorded_at");
        entity.Property(e => e.DigestedAt).HasColumnName("digested_at");
        entity.Property(e => e.DeviceId).HasColumnName("device_id").HasMaxLength(64).IsRequired();
        entity.Property(e => e.AnchorClaimId).HasColumnName("anchor_claim_id").HasMaxLength(256);
        entity.Property(e => e.AnchorSequence).HasColumnName("anchor_sequence");
        // For stream "A", session 5, chunk 3, an "original" row and a "thumbnail" row can both
        // exist, but a second "original" row for that triple violates this index.
        entity.HasIndex(e => new { e.StreamAssetId, e.RecorderSessionId, e.RecorderChunkId, e.Variant })
            .IsUnique();
        entity.HasIndex(e => e.RecorderSessionId);
        // Ending the index with Id lets rows for one stream and device be read in id order, for
        // example the leaves after a given id.
        entity.HasIndex(e => new { e.StreamAssetId, e.DeviceId, e.Id });
        entity.HasIndex(e => e.AnchorClaimId);
    }
}
