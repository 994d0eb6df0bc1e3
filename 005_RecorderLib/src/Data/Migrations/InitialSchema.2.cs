using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace RecorderLib.Data.Migrations
{
    public partial class InitialSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "device",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    type = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    deviceid = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    isenabled = table.Column<bool>(type: "boolean", nullable: false),
                    createdat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_device", x => x.id));

            migrationBuilder.CreateTable(
                name: "profile",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    description = table.Column<string>(type: "text", nullable: true),
                    isdefault = table.Column<bool>(type: "boolean", nullable: false),
                    processwhilerecording = table.Column<bool>(type: "boolean", nullable: false),
                    createonefpsversion = table.Column<bool>(type: "boolean", nullable: false),
                    create32xspeedup = table.Column<bool>(type: "boolean", nullable: false),
                    createwaveform = table.Column<bool>(type: "boolean", nullable: false),
                    storeoriginal = table.Column<bool>(type: "boolean", nullable: false),
                    compressrecording = table.Column<bool>(type: "boolean", nullable: false),
                    chunkdurationseconds = table.Column<int>(type: "integer", nullable: false),
                    automergeoverlay = table.Column<bool>(type: "boolean", nullable: false),
                    automergeaudio = table.Column<bool>(type: "boolean", nullable: false),
                    createdat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_profile", x => x.id));

            migrationBuilder.CreateTable(
                name: "profiledevice",
                columns: table => new
                {
                    profileid = table.Column<int>(type: "integer", nullable: false),
                    deviceid = table.Column<int>(type: "integer", nullable: false),
                    config = table.Column<string>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_profiledevice", x => new { x.profileid, x.deviceid });
                    table.ForeignKey("FK_profiledevice_device_deviceid", x => x.deviceid, "device", "id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey("FK_profiledevice_profile_profileid", x => x.profileid, "profile", "id", onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "session",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    profileid = table.Column<int>(type: "integer", nullable: true),
                    description = table.Column<string>(type: "text", nullable: true),
                    startedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    endedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    pausedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    totalpausedseconds = table.Column<int>(type: "integer", nullable: false),
                    serverid = table.Column<int>(type: "integer", nullable: true),
                    uploadedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    createdat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    processwhilerecording = table.Column<bool>(type: "boolean", nullable: false),
                    createonefpsversion = table.Column<bool>(type: "boolean", nullable: false),
                    create32xspeedup = table.Column<bool>(type: "boolean", nullable: false),
                    createwaveform = table.Column<bool>(type: "boolean", nullable: false),
                    storeoriginal = table.Column<bool>(type: "boolean", nullable: false),
                    compressrecording = table.Column<bool>(type: "boolean", nullable: false),
                    chunkdurationseconds = table.Column<int>(type: "integer", nullable: false),
                    automergeoverlay = table.Column<bool>(type: "boolean", nullable: false),
                    automergeaudio = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_session", x => x.id);
                    table.ForeignKey("FK_session_profile_profileid", x => x.profileid, "profile", "id", onDelete: ReferentialAction.SetNull);
                });

            migrationBuilder.CreateTable(
                name: "sourcerecording",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    sessionid = table.Column<int>(type: "integer", nullable: false),
                    deviceid = table.Column<int>(type: "integer", nullable: true),
                    sourcetype = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    sourcename = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    isprimary = table.Column<bool>(type: "boolean", nullable: false),
                    isoverlay = table.Column<bool>(type: "boolean", nullable: false),
                    offsetseconds = table.Column<double>(type: "double precision", nullable: false),
                    basepath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    config = table.Column<string>(type: "text", nullable: true),
                    status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    createdat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sourcerecording", x => x.id);
                    table.ForeignKey("FK_sourcerecording_device_deviceid", x => x.deviceid, "device", "id", onDelete: ReferentialAction.SetNull);
                    table.ForeignKey("FK_sourcerecording_session_sessionid", x => x.sessionid, "session", "id", onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "chunk",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    sessionid = table.Column<int>(type: "integer", nullable: false),
                    sourcerecordingid = table.Column<int>(type: "integer", nullable: false),
                    sequence = table.Column<int>(type: "integer", nullable: false),
                    recordedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    durationseconds = table.Column<double>(type: "double precision", nullable: true),
                    filesizebytes = table.Column<long>(type: "bigint", nullable: true),
                    originalpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    processedpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    onefpspath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    thumbnailpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    speeduppath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    waveformpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    audiospeeduppath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    mergedpath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    mergedspeeduppath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    withaudiopath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    withaudiospeeduppath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    isoriginalavailable = table.Column<bool>(type: "boolean", nullable: false),
                    isprocessed = table.Column<bool>(type: "boolean", nullable: false),
                    isonefpsavailable = table.Column<bool>(type: "boolean", nullable: false),
                    isthumbnailgenerated = table.Column<bool>(type: "boolean", nullable: false),
                    isspeedupavailable = table.Column<bool>(type: "boolean", nullable: false),
                    isfailed = table.Column<bool>(type: "boolean", nullable: false),
                    failreason = table.Column<string>(type: "text", nullable: true),
                    processedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    serverid = table.Column<int>(type: "integer", nullable: true),
                    uploadedat = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_chunk", x => x.id);
                    table.ForeignKey("FK_chunk_session_sessionid", x => x.sessionid, "session", "id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey("FK_chunk_sourcerecording_sourcerecordingid", x => x.sourcerecordingid, "sourcerecording", "id", onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(name: "IX_chunk_serverid", table: "chunk", column: "serverid", filter: "serverid IS NOT NULL");
            migrationBuilder.CreateIndex(name: "IX_chunk_sessionid", table: "chunk", column: "sessionid");
            migrationBuilder.CreateIndex(name: "IX_chunk_sourcerecordingid", table: "chunk", column: "sourcerecordingid");
            migrationBuilder.CreateIndex(name: "IX_chunk_sourcerecordingid_sequence", table: "chunk", columns: new[] { "sourcerecordingid", "sequence" }, unique: true);
            migrationBuilder.CreateIndex(name: "IX_device_type_deviceid", table: "device", columns: new[] { "type", "deviceid" }, unique: true);
            migrationBuilder.CreateIndex(name: "IX_profile_name", table: "profile", column: "name", unique: true);
            migrationBuilder.CreateIndex(name: "IX_profiledevice_deviceid", table: "profiledevice", column: "deviceid");
            migrationBuilder.CreateIndex(name: "IX_session_profileid", table: "session", column: "profileid");
            migrationBuilder.CreateIndex(name: "IX_session_status", table: "session", column: "status");
            migrationBuilder.CreateIndex(name: "IX_sourcerecording_deviceid", table: "sourcerecording", column: "deviceid");
            migrationBuilder.CreateIndex(name: "IX_sourcerecording_sessionid", table: "sourcerecording", column: "sessionid");
        }
    }
}
