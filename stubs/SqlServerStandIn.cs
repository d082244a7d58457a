// Stand-in for SQL Server, which can't be had on these machines: it re-points AppDbContext and
// AppReadDbContext at one shared in-memory SQLite database. Compiled into the example and the tests
// only; the library itself knows nothing of it.
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Stubs;

public static class SqlServerStandIn
{
    /// <summary>Call after AddObsaDexInfrastructure; each call makes a new, empty database.</summary>
    public static IServiceCollection UseSqlServerStandIn(this IServiceCollection services)
    {
        var connectionString = $"Data Source=ObsaDex-{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        // The database lives as long as one connection to it is open: this one, kept by the container.
        var keeper = new SqliteConnection(connectionString);
        keeper.Open();
        services.AddSingleton(keeper);

        services.RemoveAll<DbContextOptions<AppDbContext>>().RemoveAll<IDbContextOptionsConfiguration<AppDbContext>>();
        services.RemoveAll<DbContextOptions<AppReadDbContext>>().RemoveAll<IDbContextOptionsConfiguration<AppReadDbContext>>();
        services.AddDbContext<AppDbContext>(o => o.UseSqlite(connectionString));
        services.AddDbContext<AppReadDbContext>(o => o.UseSqlite(connectionString));
        return services;
    }
}
