/*
 * Writable EF Core context that keeps the tracking settings of the shared base context.
 */
using Microsoft.EntityFrameworkCore;

namespace ObsaDex.Infrastructure.Persistence;

/// <summary>Context ghi (có tracking).</summary>
public class AppDbContext : ObsaDexDbContextBase
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }
}
