using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace RecorderLib.Data.Migrations
{
    public partial class InitialSchema : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "chunk");

            migrationBuilder.DropTable(
                name: "profiledevice");

            migrationBuilder.DropTable(
                name: "sourcerecording");

            migrationBuilder.DropTable(
                name: "device");

            migrationBuilder.DropTable(
                name: "session");

            migrationBuilder.DropTable(
                name: "profile");
        }
    }
}
