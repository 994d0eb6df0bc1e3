using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace RecorderLib.Data.Migrations
{
    [DbContext(typeof(RecorderDbContext))]
    [Migration("20260127070058_InitialSchema")]
    public partial class InitialSchema : Migration
    {
    }
}
