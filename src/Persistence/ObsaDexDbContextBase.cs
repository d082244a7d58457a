using Microsoft.EntityFrameworkCore;
using ObsaDex.Domain;

namespace ObsaDex.Infrastructure.Persistence;

/// <summary>Model chung của context ghi và context đọc.</summary>
public abstract class ObsaDexDbContextBase : DbContext
{
    protected ObsaDexDbContextBase(DbContextOptions options) : base(options) { }

    public DbSet<VietnamAddress> VietnamAddresses => Set<VietnamAddress>();
    public DbSet<ChatIntentProductMetric> ChatIntentProductMetrics => Set<ChatIntentProductMetric>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // One row per intent and product: ChatIntentMetricService relies on this unique index.
        modelBuilder.Entity<ChatIntentProductMetric>(e =>
        {
            e.Property(m => m.IntentKey).HasMaxLength(64);
            e.HasIndex(m => new { m.IntentKey, m.ProductId }).IsUnique();
        });
    }
}
