/*
 * Wraps one AppDbContext. It exposes that context directly and forwards save calls to it.
 */
using ObsaDex.Application.Common.Abstractions;

namespace ObsaDex.Infrastructure.Persistence;

/// <summary>Chỉ chứa <see cref="AppDbContext"/> (seeder/migration). Handler thường dùng <c>IObsaDexDbContext</c>.</summary>
public sealed class UnitOfWork : IUnitOfWork
{
    private readonly AppDbContext _db;

    public UnitOfWork(AppDbContext db) => _db = db;

    /// <summary>
    /// Callers edit this same instance, so whatever they add or change here is what
    /// SaveChangesAsync writes.
    /// </summary>
    public AppDbContext Context => _db;

    /// <summary>
    /// Returns EF Core's count of state entries written.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) =>
        _db.SaveChangesAsync(cancellationToken);
}
