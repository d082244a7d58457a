/*
 * Picks one image URL per product ID. It prefers a gallery image marked main, then the gallery
 * image with the lowest ID, then the product's catalog ImageUrl. Two queries load all candidates
 * first, and the choice is made in memory.
 */
using Microsoft.EntityFrameworkCore;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Infrastructure.Services;

/// <summary>
/// Ảnh đại diện gallery + ảnh chính catalog.
/// </summary>
public static class ProductImageUrlResolver
{
    public static async Task<Dictionary<int, string>> GetPrimaryImageUrlsAsync(
        AppReadDbContext db,
        IEnumerable<int> productIds,
        CancellationToken cancellationToken = default)
    {
        // Non-positive and duplicate IDs are dropped. If none remain, it returns at once without
        // querying.
        var ids = productIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, string>();

        var rows = await db.ProductImages
            .Where(pi => pi.ProductId != null && ids.Contains(pi.ProductId.Value))
            .Select(pi => new { pi.ProductId, pi.Id, pi.IsMain, pi.ImageUrl })
            .ToListAsync(cancellationToken);

        var catalogRows = await db.Products
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.ImageUrl })
            .ToListAsync(cancellationToken);

        var result = new Dictionary<int, string>();
        foreach (var id in ids)
        {
            var inGallery = rows.Where(i => i.ProductId == id).ToList();
            // For example, gallery images 7 and 3 with neither marked main give image 3's URL.
            var cover = inGallery.FirstOrDefault(i => i.IsMain == true)?.ImageUrl
                ?? inGallery.OrderBy(i => i.Id).FirstOrDefault()?.ImageUrl
                ?? catalogRows.FirstOrDefault(p => p.Id == id)?.ImageUrl;
            // An ID with no gallery image and no product row still gets a key, with a null value.
            result[id] = cover!;
        }

        return result;
    }
}
