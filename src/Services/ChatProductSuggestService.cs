/*
 * Suggests products for a chat message. It loads up to 300 active products in display order and
 * narrows them in memory by words taken from the message. The survivors are ranked by the purchase
 * and cart-add counts recorded for the message's intent key, and the top entries are returned with
 * that key. Products beyond the first 300 are never suggested. When filtering yields nothing, the
 * first 40 pool products are used.
 */
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Chat;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Infrastructure.Services;

public sealed class ChatProductSuggestService : IChatProductSuggestService
{
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "tôi", "toi", "muốn", "muon", "mua", "cho", "con", "của", "cua", "và", "va", "các", "cac",
        "một", "mot", "loại", "loai", "lớp", "lop", "học", "hoc", "the", "a", "an", "is", "to", "my", "want", "buy"
    };

    private readonly AppReadDbContext _read;

    public ChatProductSuggestService(AppReadDbContext read)
    {
        _read = read;
    }

    public async Task<(string IntentKey, List<ChatSuggestProductDto> Products)> GetSuggestionsAsync(
        string userMessage,
        int take = 8,
        CancellationToken cancellationToken = default)
    {
        // Keeps the result size between 1 and 24, so take 0 becomes 1 and take 50 becomes 24.
        take = Math.Clamp(take, 1, 24);
        var intentKey = ChatIntentKey.FromMessage(userMessage);
        var terms = ExtractTerms(userMessage);

        var pool = await _read.Products.AsNoTracking()
            .Where(p => p.IsActive == true)
            .OrderBy(p => p.DisplayOrder)
            .ThenBy(p => p.Id)
            .Take(300)
            .Select(p => new
            {
                p.Id,
                Name = p.Name ?? "",
                p.Price,
                p.ImageUrl
            })
            .ToListAsync(cancellationToken);

        List<(int Id, string Name, decimal Price, string? ImageUrl)> candidates;

        if (terms.Count > 0)
        {
            // Terms are matched against the name normalized as the terms are (ToLowerInvariant,
            // "đ"→"d").
            candidates = pool.Where(p =>
                    terms.Any(t => p.Name.ToLowerInvariant().Replace("đ", "d").Contains(t)))
                .Select(p => (p.Id, p.Name, p.Price, p.ImageUrl)).ToList();
        }
        else if (userMessage.Contains("bút", StringComparison.OrdinalIgnoreCase)
                 || userMessage.Contains("but", StringComparison.OrdinalIgnoreCase))
        {
            // This branch runs only when no terms survived extraction, and it compares the raw
            // lowercased name without the "đ" replacement.
            candidates = pool.Where(p =>
            {
                var n = p.Name.ToLower();
                return n.Contains("bút") || n.Contains("but");
            }).Select(p => (p.Id, p.Name, p.Price, p.ImageUrl)).ToList();
        }
        else
        {
            candidates = pool.Take(40).Select(p => (p.Id, p.Name, p.Price, p.ImageUrl)).ToList();
        }

        // Also covers a term filter that matched no name, such as a message whose words appear in
        // no product.
        if (candidates.Count == 0)
        {
            candidates = pool.Take(40).Select(p => (p.Id, p.Name, p.Price, p.ImageUrl)).ToList();
        }

        // ToDictionaryAsync throws on a repeated key, so each ProductId may appear once per intent
        // key.
        var metrics = await _read.ChatIntentProductMetrics.AsNoTracking()
            .Where(m => m.IntentKey == intentKey)
            .ToDictionaryAsync(m => m.ProductId, m => m, cancellationToken);

        // Products without metrics count as zero. A product with 3 purchases outranks one with 1
        // purchase and 10 cart adds, and ties fall back to name order.
        var ranked = candidates
            .OrderByDescending(p => metrics.TryGetValue(p.Id, out var m) ? m.PurchaseCount : 0)
            .ThenByDescending(p => metrics.TryGetValue(p.Id, out var m) ? m.CartAddCount : 0)
            .ThenBy(p => p.Name)
            .Take(take)
            .ToList();

        var ids = ranked.Select(p => p.Id).ToList();
        var imgMap = await ProductImageUrlResolver.GetPrimaryImageUrlsAsync(_read, ids, cancellationToken);

        var dto = ranked.Select(p =>
        {
            // When no image is resolved, u is null and the product's own ImageUrl is used.
            imgMap.TryGetValue(p.Id, out var u);
            return new ChatSuggestProductDto
            {
                Id = p.Id,
                Name = p.Name,
                Price = p.Price,
                ImageUrl = !string.IsNullOrEmpty(u) ? u : p.ImageUrl
            };
        }).ToList();

        return (intentKey, dto);
    }

    /// <summary>
    /// "Tôi muốn mua bút bi" lowercases, splits, and drops the stop words tôi, muốn and mua,
    /// leaving ["bút", "bi"]. At most 8 distinct terms of two or more characters are kept.
    /// </summary>
    private static List<string> ExtractTerms(string message) =>
        message.ToLowerInvariant()
            .Replace("đ", "d")
            .Split(new[] { ' ', ',', '.', ';', '?', '!', '"', '\'', '(', ')', '[', ']', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length >= 2 && !Stop.Contains(s))
            .Distinct()
            .Take(8)
            .ToList();
}
