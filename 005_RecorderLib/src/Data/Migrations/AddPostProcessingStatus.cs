/*
 * Adds three post-processing columns to the session table in Up and drops the same three in Down,
 * so rolling back discards whatever they held. The status column is required and capped at 20
 * characters, while the timestamp and error columns may stay null.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RecorderLib.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddPostProcessingStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so sessions already in the table need no value when the column is added.
            migrationBuilder.AddColumn<DateTime>(
                name: "postprocessedat",
                table: "session",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "postprocessingerror",
                table: "session",
                type: "text",
                nullable: true);

            // Non-nullable, so a default is given to fill every existing row while the column is
            // created.
            migrationBuilder.AddColumn<string>(
                name: "postprocessingstatus",
                table: "session",
                type: "character varying(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping deletes stored values; reapplying Up afterwards recreates empty columns,
            // not the lost data.
            migrationBuilder.DropColumn(
                name: "postprocessedat",
                table: "session");

            migrationBuilder.DropColumn(
                name: "postprocessingerror",
                table: "session");

            migrationBuilder.DropColumn(
                name: "postprocessingstatus",
                table: "session");
        }
    }
}
