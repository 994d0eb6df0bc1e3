/*
 * Maps the work stream entity onto work_stream with an int key and required string columns, each
 * with a length cap. Two unique indexes enforce the stream's identity: one stream per workspace
 * and task ref, and each asset id used by only one stream.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WorkerService.Data.Entities;

namespace WorkerService.Data.Configurations;

public sealed class W012WorkStreamConfiguration : IEntityTypeConfiguration<W012WorkStream>
{
    public void Configure(EntityTypeBuilder<W012WorkStream> entity)
    {
        entity.ToTable("work_stream");
        entity.HasKey(e => e.Id);
        entity.Property(e => e.Id).HasColumnName("id");
        entity.Property(e => e.WorkspaceId).HasColumnName("workspace_id").HasMaxLength(256).IsRequired();
        entity.Property(e => e.TaskRef).HasColumnName("task_ref").HasMaxLength(256).IsRequired();
        entity.Property(e => e.AssetId).HasColumnName("asset_id").HasMaxLength(64).IsRequired();
        entity.Property(e => e.CprOperatorId).HasColumnName("cpr_operator_id").HasMaxLength(32).IsRequired();
        entity.Property(e => e.RegistrationClaimId).HasColumnName("registration_claim_id").HasMaxLength(256).IsRequired();
        entity.Property(e => e.PartyStreamGenesisId).HasColumnName("party_stream_genesis_id").HasMaxLength(256).IsRequired();
        entity.Property(e => e.Kind).HasColumnName("kind").HasMaxLength(32).IsRequired();
        entity.Property(e => e.CreatedAt).HasColumnName("created_at");
        // Inserting task ref "T1" twice in the same workspace fails. The same ref in two different
        // workspaces is allowed.
        entity.HasIndex(e => new { e.WorkspaceId, e.TaskRef }).IsUnique();
        // Uniqueness of AssetId is not scoped by workspace, so an asset id cannot repeat anywhere
        // in the table.
        entity.HasIndex(e => e.AssetId).IsUnique();
    }
}
