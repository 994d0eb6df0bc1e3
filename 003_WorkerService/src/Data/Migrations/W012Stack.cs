#nullable disable

namespace WorkerService.Data.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WorkerService.Data;

/// <summary>
/// W012 - the PostgreSQL stack mechanism: the <c>work.*</c> tables for
/// stack sessions, workspaces, streams, stack packages and anchors.
/// </summary>
public partial class W012Stack : Migration {

  /// <summary>
  /// Drops the <c>work.*</c> tables of W012's stack mechanism.
  /// </summary>
  protected override void Down(MigrationBuilder migrationBuilder) {

    // Rolling back discards every row in these tables, so stack state is lost, not kept. The
    // session table is dropped last, so any table that still references it through a foreign key
    // must be dropped above it.
    migrationBuilder.DropTable(name: "work_active_workspace");

    migrationBuilder.DropTable(name: "work_anchor_chain");

    migrationBuilder.DropTable(name: "work_anchor_leaf");

    migrationBuilder.DropTable(name: "work_anchor_submission");

    migrationBuilder.DropTable(name: "work_stack_package");

    migrationBuilder.DropTable(name: "work_stream");

    migrationBuilder.DropTable(name: "work_workspace");

    migrationBuilder.DropTable(name: "work_stack_session");

  }

}
