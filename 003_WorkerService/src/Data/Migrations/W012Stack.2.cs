#pragma warning disable CA1506, CA1861, MA0051, MA0136, IDE0300
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace WorkerService.Data.Migrations;

#pragma warning disable MA0051
// ReSharper disable InconsistentNaming
public partial class W012Stack : Migration
#pragma warning restore MA0051
// ReSharper restore InconsistentNaming
{
}
