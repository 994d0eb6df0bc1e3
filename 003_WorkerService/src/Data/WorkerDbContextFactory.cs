using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace WorkerService.Data;

/// <summary>
/// Provides the <see cref="WorkerDbContext"/> for design-time tooling — `dotnet ef
/// database update`, `dotnet ef migrations add`. The hardcoded string here
/// is for migration generation only — never affects runtime.
/// </summary>
public class WorkerDbContextFactory : IDesignTimeDbContextFactory<WorkerDbContext>
{
    public WorkerDbContext CreateDbContext(string[] args)
    {
        // Design-time value only; the factory is used by EF tooling, not by the running worker.
        var connectionString = "Host=localhost;Database=catalog_worker;Username=catalog;Password=<password>";

        var optionsBuilder = new DbContextOptionsBuilder<WorkerDbContext>();
        // The context is built on Npgsql, so migrations generated through this factory target
        // PostgreSQL.
        optionsBuilder.UseNpgsql(connectionString);

        return new WorkerDbContext(optionsBuilder.Options);
    }
}
