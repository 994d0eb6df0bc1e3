#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
using NpgsqlTypes;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL;

#nullable disable

namespace RecorderLib.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(RecorderDbContext))]
    [Migration("20260127070058_InitialSchema")]
    public partial class InitialSchema : Migration
    {
    }
}
