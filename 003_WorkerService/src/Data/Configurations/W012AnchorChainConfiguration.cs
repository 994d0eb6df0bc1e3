/*
 * Maps the anchor chain entity onto the work_anchor_chain table, keyed by one string chain key and
 * with snake_case column names and length caps on the string columns. The unique index on stream
 * asset id and device id allows at most one chain row per pair, so each stream and device has a
 * single cursor row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WorkerService.Data.Entities;

namespace WorkerService.Data.Configurations;

public sealed class W012AnchorChainConfiguration : IEntityTypeConfiguration<W012AnchorChain>
{
    public void Configure(EntityTypeBuilder<W012AnchorChain> entity)
    {
        entity.ToTable("work_anchor_chain");
        // EF Core does not generate string keys by default, so ChainKey must be filled in before
        // the insert, and it is capped at 128 characters.
        entity.HasKey(e => e.ChainKey);
        entity.Property(e => e.ChainKey).HasColumnName("chain_key").HasMaxLength(128);
        entity.Property(e => e.WorkspaceId).HasColumnName("workspace_id").HasMaxLength(256).IsRequired();
        entity.Property(e => e.StreamAssetId).HasColumnName("stream_asset_id").HasMaxLength(64).IsRequired();
        entity.Property(e => e.DeviceId).HasColumnName("device_id").HasMaxLength(64).IsRequired();
        entity.Property(e => e.CprOperatorId).HasColumnName("cpr_operator_id").HasMaxLength(32).IsRequired();
        entity.Property(e => e.RegistryType).HasColumnName("registry_type").HasMaxLength(64).IsRequired();
        // Genesis and last claim ids have no IsRequired, so they are nullable columns that can
        // stay NULL on a new chain.
        entity.Property(e => e.GenesisClaimId).HasColumnName("genesis_claim_id").HasMaxLength(256);
        entity.Property(e => e.LastClaimId).HasColumnName("last_claim_id").HasMaxLength(256);
        entity.Property(e => e.LastClaimSeq).HasColumnName("last_claim_seq");
        // These two counters are non-nullable longs, so a new row stores 0 unless the caller sets
        // them.
        entity.Property(e => e.LastSequenceNumber).HasColumnName("last_sequence_number");
        entity.Property(e => e.LastCursor).HasColumnName("last_cursor");
        entity.Property(e => e.GrantedBy).HasColumnName("granted_by").HasMaxLength(256);
        entity.Property(e => e.CreatedAt).HasColumnName("created_at");
        entity.Property(e => e.UpdatedAt).HasColumnName("updated_at");
        // A second row with the same stream asset id and device id, for example "A" and "dev1"
        // twice, fails with a unique constraint error instead of creating a parallel chain.
        entity.HasIndex(e => new { e.StreamAssetId, e.DeviceId }).IsUnique();
    }
}
