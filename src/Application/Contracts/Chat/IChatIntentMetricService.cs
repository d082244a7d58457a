/*
 * Counts cart adds and purchases per intent key and product; the tests show that blank keys and
 * product id 0 are skipped.
 */
namespace ObsaDex.Application.Contracts.Chat;

public interface IChatIntentMetricService
{
    Task RecordCartAddAsync(string? intentKey, int productId, CancellationToken cancellationToken = default);

    Task RecordPurchasesAsync(string? intentKey, IEnumerable<int> productIds, CancellationToken cancellationToken = default);
}
