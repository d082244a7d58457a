/*
 * Commits pending changes; the tests show it returns the number of rows written.
 */
namespace ObsaDex.Application.Common.Abstractions;

public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
