#pragma warning disable CA1506, CA1861, MA0051, MA0136, IDE0300
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace WorkerService.Data.Migrations;

[DbContext(typeof(WorkerDbContext))]
[Migration("20260201000000_W012Stack")]

#pragma warning disable MA0051
// ReSharper disable InconsistentNaming
public partial class W012Stack : Migration
#pragma warning restore MA0051
// ReSharper restore InconsistentNaming
{
  /// <summary>
  /// Creates the <c>work.*</c> tables of W012's stack mechanism: streams, anchors, stack
  /// sessions and packages, and the two workspace tables.
  /// </summary>
  protected override void Up(MigrationBuilder migrationBuilder) {

    migrationBuilder.CreateTable(
      name: "work_anchor_chain",
      columns: table => new {
        chain_key = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
        workspace_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        stream_asset_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
        device_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
        cpr_operator_id = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
        registry_type = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
        genesis_claim_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
        last_claim_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
        last_claim_seq = table.Column<long>(type: "bigint", nullable: true),
        last_sequence_number = table.Column<long>(type: "bigint", nullable: false),
        last_cursor = table.Column<long>(type: "bigint", nullable: false),
        granted_by = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
        created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
        updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
      },
      constraints: table => {
        table.PrimaryKey("PK_work_anchor_chain", x => x.chain_key);
      });

    migrationBuilder.CreateTable(
      name: "work_anchor_leaf",
      columns: table => new {
        id = table.Column<long>(type: "bigint", nullable: false)
          .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
        workspace_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        stream_asset_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
        recorder_session_id = table.Column<int>(type: "integer", nullable: false),
        recorder_chunk_id = table.Column<int>(type: "integer", nullable: false),
        variant = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
        sha512_hex = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
        file_bytes = table.Column<long>(type: "bigint", nullable: false),
        file_path = table.Column<string>(type: "text", nullable: false),
        recorded_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
        digested_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
        device_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
        anchor_claim_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
        anchor_sequence = table.Column<long>(type: "bigint", nullable: true)
      },
      constraints: table => {
        table.PrimaryKey("PK_work_anchor_leaf", x => x.id);
      });

    migrationBuilder.CreateTable(
      name: "work_anchor_submission",
      columns: table => new {
        id = table.Column<long>(type: "bigint", nullable: false)
          .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
        chain_key = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
        client_idempotency_key = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
        stream_asset_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
        sequence_number = table.Column<long>(type: "bigint", nullable: false),
        operation_count = table.Column<long>(type: "bigint", nullable: false),
        merkle_root = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
        merkle_algorithm = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
        cursor_start = table.Column<long>(type: "bigint", nullable: false),
        cursor_end = table.Column<long>(type: "bigint", nullable: false),
        interval_start = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
        interval_end = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
        status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
        claim_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
        error_code = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
        cpr_response = table.Column<string>(type: "text", nullable: true),
        created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
        updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
      },
      constraints: table => {
        table.PrimaryKey("PK_work_anchor_submission", x => x.id);
      });

    migrationBuilder.CreateTable(
      name: "work_stack_session",
      columns: table => new {
        id = table.Column<int>(type: "integer", nullable: false)
          .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
        recorder_session_id = table.Column<int>(type: "integer", nullable: false),
        stream_asset_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
        workspace_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        task_ref = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
        parked_reason = table.Column<string>(type: "text", nullable: true),
        started_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
        ended_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
        total_duration_seconds = table.Column<int>(type: "integer", nullable: true),
        device_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
        created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
        updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
      },
      constraints: table => {
        table.PrimaryKey("PK_work_stack_session", x => x.id);
      });

    migrationBuilder.CreateTable(
      name: "work_stack_package",
      columns: table => new {
        id = table.Column<int>(type: "integer", nullable: false)
          .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
        work_stack_session_id = table.Column<int>(type: "integer", nullable: false),
        role = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
        package_id = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
        serial = table.Column<int>(type: "integer", nullable: true),
        local_package_id = table.Column<long>(type: "bigint", nullable: true),
        submission_id = table.Column<long>(type: "bigint", nullable: true),
        working_copy_dir = table.Column<string>(type: "text", nullable: true),
        status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
        plan_json = table.Column<string>(type: "text", nullable: true),
        file_paths_json = table.Column<string>(type: "text", nullable: true),
        part_count = table.Column<int>(type: "integer", nullable: true),
        parts_appended = table.Column<int>(type: "integer", nullable: false),
        bytes_total = table.Column<long>(type: "bigint", nullable: true),
        retry_count = table.Column<int>(type: "integer", nullable: false),
        rejected_count = table.Column<int>(type: "integer", nullable: false),
        grant_memo_attempts = table.Column<int>(type: "integer", nullable: false),
        error_message = table.Column<string>(type: "text", nullable: true),
        created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
        updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
        last_attempt_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
        stored_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
      },
      constraints: table => {
        table.PrimaryKey("PK_work_stack_package", x => x.id);
        table.ForeignKey(
          name: "FK_work_stack_package_work_stack_session_work_stack_session_id",
          column: x => x.work_stack_session_id,
          principalTable: "work_stack_session",
          principalColumn: "id",
          onDelete: ReferentialAction.Cascade);
      });

    migrationBuilder.CreateTable(
      name: "work_stream",
      columns: table => new {
        id = table.Column<int>(type: "integer", nullable: false)
          .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
        workspace_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        task_ref = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        asset_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
        cpr_operator_id = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
        registration_claim_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        party_stream_genesis_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
        created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
      },
      constraints: table => {
        table.PrimaryKey("PK_work_stream", x => x.id);
      });

    migrationBuilder.CreateTable(
      name: "work_workspace",
      columns: table => new {
        workspace_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
        cid = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        org_cid = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
        display_name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
        is_signed_in = table.Column<bool>(type: "boolean", nullable: false),
        is_enrolled = table.Column<bool>(type: "boolean", nullable: false)
      },
      constraints: table => {
        table.PrimaryKey("PK_work_workspace", x => x.workspace_id);
      });

    // The single active-workspace row: the workspace the worker acts in (WorkspaceView.IsActive).
    migrationBuilder.CreateTable(
      name: "work_active_workspace",
      columns: table => new {
        id = table.Column<int>(type: "integer", nullable: false),
        workspace_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false)
      },
      constraints: table => {
        table.PrimaryKey("PK_work_active_workspace", x => x.id);
        table.ForeignKey(
          name: "FK_work_active_workspace_work_workspace_workspace_id",
          column: x => x.workspace_id,
          principalTable: "work_workspace",
          principalColumn: "workspace_id",
          onDelete: ReferentialAction.Cascade);
      });

    migrationBuilder.CreateIndex(
      name: "IX_work_anchor_chain_stream_asset_id_device_id",
      table: "work_anchor_chain",
      columns: new[] { "stream_asset_id", "device_id" },
      unique: true);

    migrationBuilder.CreateIndex(
      name: "IX_work_anchor_leaf_anchor_claim_id",
      table: "work_anchor_leaf",
      column: "anchor_claim_id");

    migrationBuilder.CreateIndex(
      name: "IX_work_anchor_leaf_recorder_session_id",
      table: "work_anchor_leaf",
      column: "recorder_session_id");

    migrationBuilder.CreateIndex(
      name: "IX_work_anchor_leaf_stream_asset_id_device_id_id",
      table: "work_anchor_leaf",
      columns: new[] { "stream_asset_id", "device_id", "id" });

    migrationBuilder.CreateIndex(
      name: "IX_work_anchor_leaf_stream_asset_id_recorder_session_id_record~",
      table: "work_anchor_leaf",
      columns: new[] { "stream_asset_id", "recorder_session_id", "recorder_chunk_id", "variant" },
      unique: true);

    migrationBuilder.CreateIndex(
      name: "IX_work_anchor_submission_chain_key_sequence_number",
      table: "work_anchor_submission",
      columns: new[] { "chain_key", "sequence_number" },
      unique: true);

    migrationBuilder.CreateIndex(
      name: "IX_work_anchor_submission_client_idempotency_key",
      table: "work_anchor_submission",
      column: "client_idempotency_key",
      unique: true);

    migrationBuilder.CreateIndex(
      name: "IX_work_stack_package_work_stack_session_id_role",
      table: "work_stack_package",
      columns: new[] { "work_stack_session_id", "role" },
      unique: true);

    migrationBuilder.CreateIndex(
      name: "IX_work_stack_session_recorder_session_id",
      table: "work_stack_session",
      column: "recorder_session_id",
      unique: true);

    migrationBuilder.CreateIndex(
      name: "IX_work_stream_asset_id",
      table: "work_stream",
      column: "asset_id",
      unique: true);

    migrationBuilder.CreateIndex(
      name: "IX_work_stream_workspace_id_task_ref",
      table: "work_stream",
      columns: new[] { "workspace_id", "task_ref" },
      unique: true);

  }

}
