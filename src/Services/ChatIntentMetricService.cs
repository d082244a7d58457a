/*
 * Keeps counters of cart additions and purchases for each intent key and product pair in the
 * ChatIntentProductMetrics table. Each call normalizes the key, loads the matching row or adds a
 * new one, and then saves. Cart additions retry once when a concurrent insert of the same pair
 * causes a duplicate-key error. Purchases save all products in one batch with no retry.
 */
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Chat;
using ObsaDex.Domain;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Infrastructure.Services;

public sealed class ChatIntentMetricService : IChatIntentMetricService
{
    private readonly AppDbContext _db;

    public ChatIntentMetricService(AppDbContext db) => _db = db;

    /// <summary>
    /// This walks the whole inner-exception chain because the SqlException arrives wrapped. The
    /// numbers 2601 and 2627 are SQL Server's duplicate-key errors for unique indexes and
    /// constraints.
    /// </summary>
    private static bool IsUniqueKeyViolation(DbUpdateException ex)
    {
        for (var e = ex.InnerException; e != null; e = e.InnerException)
        {
            if (e is Microsoft.Data.SqlClient.SqlException sql && sql.Number is 2601 or 2627)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A null or blank key gives null, and then both record methods do nothing. A key such as "
    /// shoes  " becomes "shoes", and a key longer than 64 characters is cut to its first 64.
    /// </summary>
    private static string? NormalizeKey(string? intentKey)
    {
        if (string.IsNullOrWhiteSpace(intentKey))
            return null;

        var t = intentKey.Trim();
        return t.Length <= 64 ? t : t[..64];
    }

    public async Task RecordCartAddAsync(string? intentKey, int productId, CancellationToken cancellationToken = default)
    {
        var key = NormalizeKey(intentKey);
        if (key is null || productId <= 0)
            return;

        var row = await _db.ChatIntentProductMetrics
            .FirstOrDefaultAsync(m => m.IntentKey == key && m.ProductId == productId, cancellationToken);

        if (row is null)
        {
            _db.ChatIntentProductMetrics.Add(
                new ChatIntentProductMetric
                {
                    IntentKey = key,
                    ProductId = productId,
                    CartAddCount = 1,
                    PurchaseCount = 0,
                });
        }
        else
        {
            row.CartAddCount++;
        }

        try
        {
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (IsUniqueKeyViolation(ex))
        {
            // Another request may insert the same pair between the lookup and the save. Clearing
            // the tracker drops the failed pending insert, so the reload finds the existing row
            // and increments it. If the reload finds nothing, this addition is not counted.
            _db.ChangeTracker.Clear();
            var again = await _db.ChatIntentProductMetrics
                .FirstOrDefaultAsync(m => m.IntentKey == key && m.ProductId == productId, cancellationToken);
            if (again is not null)
            {
                again.CartAddCount++;
                await _db.SaveChangesAsync(cancellationToken);
            }
        }
    }

    public async Task RecordPurchasesAsync(string? intentKey, IEnumerable<int> productIds, CancellationToken cancellationToken = default)
    {
        var key = NormalizeKey(intentKey);
        if (key is null)
            return;

        // A product listed twice in one purchase is counted once, and ids of zero or below are
        // skipped.
        foreach (var productId in productIds.Distinct().Where(id => id > 0))
        {
            var row = await _db.ChatIntentProductMetrics
                .FirstOrDefaultAsync(m => m.IntentKey == key && m.ProductId == productId, cancellationToken);

            if (row is null)
            {
                _db.ChatIntentProductMetrics.Add(
                    new ChatIntentProductMetric
                    {
                        IntentKey = key,
                        ProductId = productId,
                        CartAddCount = 0,
                        PurchaseCount = 1,
                    });
            }
            else
            {
                row.PurchaseCount++;
            }
        }

        await _db.SaveChangesAsync(cancellationToken);
    }
}
