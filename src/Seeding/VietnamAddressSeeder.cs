/*
 * Imports Vietnamese address records from a JSON array file, but only into an empty table.
 * SeedIfEmptyAsync parses the whole file, maps each element through MapElement and ReadString, and
 * inserts rows in batches of 500. It clears the change tracker after each full batch.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ObsaDex.Domain;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Infrastructure.Seeding;

public static class VietnamAddressSeeder
{
    public static async Task SeedIfEmptyAsync(
        AppDbContext db,
        string jsonPath,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        // Any existing row skips the whole import, so a partly filled table is not topped up here.
        if (await db.VietnamAddresses.AnyAsync(cancellationToken))
        {
            logger.LogInformation("VietnamAddresses đã có dữ liệu, bỏ qua seed.");
            return;
        }

        // A missing file is logged, and the method returns without throwing.
        if (!File.Exists(jsonPath))
        {
            logger.LogWarning("Không tìm thấy file địa chỉ: {Path}", jsonPath);
            return;
        }

        logger.LogInformation("Đang nhập VietnamAddresses từ {Path} (có thể vài phút)...", jsonPath);

        await using var stream = File.OpenRead(jsonPath);
        // The whole document is parsed into memory before any row is inserted.
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
        {
            logger.LogWarning("vietnam_addresses.json không phải mảng JSON.");
            return;
        }

        var batch = new List<VietnamAddress>(500);
        var total = 0;
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            batch.Add(MapElement(el));
            // For example, 1,234 elements give two saves of 500 here and a final save of 234
            // below.
            if (batch.Count >= 500)
            {
                db.VietnamAddresses.AddRange(batch);
                await db.SaveChangesAsync(cancellationToken);
                total += batch.Count;
                batch.Clear();
                // Detaching saved rows stops the tracker from growing, so each SaveChanges only
                // handles the new batch.
                db.ChangeTracker.Clear();
            }
        }

        // Saves the final group of fewer than 500 rows, so total ends equal to the number of array
        // elements.
        if (batch.Count > 0)
        {
            db.VietnamAddresses.AddRange(batch);
            await db.SaveChangesAsync(cancellationToken);
            total += batch.Count;
        }

        logger.LogInformation("Đã nhập {Count} bản ghi VietnamAddresses.", total);
    }

    /// <summary>
    /// Missing or non-string fields become null, except FullDisplay, which falls back to an empty
    /// string. The "new" object supplies no ward.
    /// </summary>
    private static VietnamAddress MapElement(JsonElement el)
    {
        var entity = new VietnamAddress
        {
            FullDisplay = ReadString(el, "full_display") ?? ""
        };

        entity.SearchableText = ReadString(el, "searchable_text");

        // "old" and "new" are read only when they are JSON objects. Otherwise those fields stay
        // unset.
        if (el.TryGetProperty("old", out var oldEl) && oldEl.ValueKind == JsonValueKind.Object)
        {
            entity.OldProvince = ReadString(oldEl, "province");
            entity.OldDistrict = ReadString(oldEl, "district");
            entity.OldWard = ReadString(oldEl, "ward");
        }

        if (el.TryGetProperty("new", out var newEl) && newEl.ValueKind == JsonValueKind.Object)
        {
            entity.NewProvince = ReadString(newEl, "province");
            entity.NewDistrict = ReadString(newEl, "district");
        }

        return entity;
    }

    private static string? ReadString(JsonElement el, string name)
    {
        // Absent properties, JSON nulls, numbers and other non-string values all give null instead
        // of throwing.
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }
}
