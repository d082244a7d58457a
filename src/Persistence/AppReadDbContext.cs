/*
 * Query-only context. Its constructor turns off query tracking and automatic change detection, so
 * entities it loads are not tracked for saving.
 */
using Microsoft.EntityFrameworkCore;

namespace ObsaDex.Infrastructure.Persistence;

/// <summary>Chỉ đọc LINQ: không tracking + connection pool riêng.</summary>
public class AppReadDbContext : ObsaDexDbContextBase
{
    public AppReadDbContext(DbContextOptions<AppReadDbContext> options) : base(options)
    {
        ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        ChangeTracker.AutoDetectChangesEnabled = false;
    }
}
