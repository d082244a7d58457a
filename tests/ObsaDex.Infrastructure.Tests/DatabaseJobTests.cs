/*
 * Exercises the infrastructure on a fresh in-memory SQLite database per test, wiring the container
 * the same way Program does. xUnit builds a new instance for every test, so the constructor gives
 * each test its own empty database with the schema created. Data is written through _db or the
 * registered services. Checks usually read through AppReadDbContext, which proves the rows were
 * actually saved to the shared database rather than only tracked. The tests cover address seeding,
 * the unit of work, metric counting, suggestion matching and ranking, the no-match fallback and
 * cover image choice.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ObsaDex.Application.Common.Abstractions;
using ObsaDex.Application.Contracts.Chat;
using ObsaDex.Domain;
using ObsaDex.Infrastructure.Persistence;
using ObsaDex.Infrastructure.Seeding;
using ObsaDex.Infrastructure.Services;
using ObsaDex.Stubs;

namespace ObsaDex.Infrastructure.Tests;

/// <summary>Each test joins the library as the example does, on a fresh stand-in database.</summary>
public sealed class DatabaseJobTests : IDisposable
{
    /// <summary>
    /// The scope owns the contexts it resolves; disposing it after each test releases them.
    /// </summary>
    private readonly IServiceScope _scope;
    private readonly AppDbContext _db;

    public DatabaseJobTests()
    {
        var services = new ServiceCollection();
        services.AddObsaDexInfrastructure(new ConfigurationBuilder().Build()).UseSqlServerStandIn();
        _scope = services.BuildServiceProvider().CreateScope();
        _db = Get<AppDbContext>();
        // The database starts empty, so the tables have to be created before any test writes.
        _db.Database.EnsureCreated();
    }

    public void Dispose() => _scope.Dispose();

    /// <summary>
    /// Services resolve from the same scope, so Get&lt;AppDbContext&gt;() returns the same instance
    /// as _db.
    /// </summary>
    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Saves at once so the generated Id can be returned. Every product gets price 1000, and order
    /// and image default to 0 and null.
    /// </summary>
    private async Task<int> AddProductAsync(string name, bool active = true, int order = 0, string? image = null)
    {
        var product = new Product { Name = name, Price = 1000m, IsActive = active, DisplayOrder = order, ImageUrl = image };
        _db.Products.Add(product);
        await _db.SaveChangesAsync();
        return product.Id;
    }

    [Fact]
    public async Task Seeder_imports_every_batch_once_and_maps_fields()
    {
        // The first entry has no full_display, a string where an object is expected, and a number
        // for new. The assertions show it still becomes a row, with FullDisplay "" and null
        // province fields. The second entry carries every nested field.
        var entries = new List<object>
        {
            new { searchable_text = "s", old = "x", @new = 1 },
            new
            {
                full_display = "Phường A, Quận B, Tỉnh C",
                old = new { province = "Tỉnh C", district = "Quận B", ward = "Phường A" },
                @new = new { province = "Tỉnh C", district = "Quận B" },
            },
        };
        // The 500 plain entries bring the total to 502, and each must be stored exactly once.
        entries.AddRange(Enumerable.Range(0, 500).Select(i => new { full_display = $"Địa chỉ {i}" }));
        var path = Path.GetTempFileName();
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(entries));

        await VietnamAddressSeeder.SeedIfEmptyAsync(_db, path, NullLogger.Instance);
        // The second call finds the table already filled and adds nothing, so the count stays 502.
        await VietnamAddressSeeder.SeedIfEmptyAsync(_db, path, NullLogger.Instance);

        var rows = await _db.VietnamAddresses.OrderBy(a => a.Id).ToListAsync();
        Assert.Equal(502, rows.Count);
        Assert.Equal(("", "s", null, null), (rows[0].FullDisplay, rows[0].SearchableText, rows[0].OldProvince, rows[0].NewProvince));
        Assert.Equal(("Tỉnh C", "Quận B", "Phường A", "Tỉnh C", "Quận B"),
            (rows[1].OldProvince, rows[1].OldDistrict, rows[1].OldWard, rows[1].NewProvince, rows[1].NewDistrict));
    }

    [Fact]
    public async Task Seeder_skips_a_missing_file_and_a_file_that_is_not_an_array()
    {
        var path = Path.GetTempFileName();
        // The file holds a single JSON object rather than an array.
        await File.WriteAllTextAsync(path, """{ "full_display": "x" }""");

        // Neither the missing path nor the non-array file stores rows or throws.
        await VietnamAddressSeeder.SeedIfEmptyAsync(_db, path + ".missing", NullLogger.Instance);
        await VietnamAddressSeeder.SeedIfEmptyAsync(_db, path, NullLogger.Instance);

        Assert.False(await _db.VietnamAddresses.AnyAsync());
    }

    [Fact]
    public async Task Unit_of_work_saves_what_its_context_tracks()
    {
        var unitOfWork = (UnitOfWork)Get<IUnitOfWork>();
        unitOfWork.Context.Products.AddRange(new Product { Name = "Bút" }, new Product { Name = "Vở" });

        // SaveChangesAsync reports 2 written rows, and the read context sees both, so they were
        // committed.
        Assert.Equal(2, await unitOfWork.SaveChangesAsync());
        Assert.Equal(2, await Get<AppReadDbContext>().Products.CountAsync());
    }

    [Fact]
    public async Task Cart_adds_count_on_one_row_per_intent_and_product()
    {
        var metrics = Get<IChatIntentMetricService>();
        await metrics.RecordCartAddAsync("bút", 7);
        // Repeating the same key and product increments one row instead of inserting a second:
        // CartAddCount ends at 2 and PurchaseCount at 0.
        await metrics.RecordCartAddAsync("bút", 7);

        var row = Assert.Single(await Get<AppReadDbContext>().ChatIntentProductMetrics.ToListAsync());
        Assert.Equal(("bút", 7, 2, 0), (row.IntentKey, row.ProductId, row.CartAddCount, row.PurchaseCount));
    }

    [Fact]
    public async Task Cart_adds_skip_blank_keys_and_bad_ids_and_store_keys_trimmed_to_64()
    {
        var metrics = Get<IChatIntentMetricService>();
        // Three calls, but only one row results. A blank key is skipped, product id 0 is skipped,
        // and the padded 70-character key is trimmed and cut to 64 characters.
        await metrics.RecordCartAddAsync("  ", 7);
        await metrics.RecordCartAddAsync("bút", 0);
        await metrics.RecordCartAddAsync("  " + new string('k', 70) + "  ", 7);

        var row = Assert.Single(await Get<AppReadDbContext>().ChatIntentProductMetrics.ToListAsync());
        Assert.Equal(new string('k', 64), row.IntentKey);
    }

    [Fact]
    public async Task Purchases_count_each_product_once_per_call_and_skip_bad_ids()
    {
        // The duplicate 5 counts once in a single call and 0 is skipped, so product 5 ends with
        // PurchaseCount 1.
        await Get<IChatIntentMetricService>().RecordPurchasesAsync("bút", [5, 5, 0]);

        var row = Assert.Single(await Get<AppReadDbContext>().ChatIntentProductMetrics.ToListAsync());
        Assert.Equal((5, 1, 0), (row.ProductId, row.PurchaseCount, row.CartAddCount));
    }

    [Fact]
    public async Task Suggestions_match_names_and_rank_by_purchases_then_cart_adds_then_name()
    {
        // Four active products match the message, with display orders 1 to 4. "Vở kẻ" does not
        // match, and the inactive "Bút máy" matches but must never appear.
        var felt = await AddProductAsync("Bút lông", order: 1);
        var ballpoint = await AddProductAsync("Bút bi", order: 2);
        var pencil = await AddProductAsync("Bút chì", order: 3);
        var marker = await AddProductAsync("Bút dạ", order: 4);
        await AddProductAsync("Vở kẻ", order: 0);
        await AddProductAsync("Bút máy", active: false);
        var suggest = Get<IChatProductSuggestService>();
        var metrics = Get<IChatIntentMetricService>();

        // The key of a message over 64 characters is cut at a space, and still matches the key
        // recorded for a message that differs only in case and spacing.
        var (key, _) = await suggest.GetSuggestionsAsync(new string('x', 63) + " bút");
        // The pencil gets one purchase and the marker one cart add, both under the cut key.
        await metrics.RecordPurchasesAsync(key, [pencil]);
        await metrics.RecordCartAddAsync(key, marker);
        var (again, products) = await suggest.GetSuggestionsAsync("  " + new string('X', 63) + "   BÚT ");

        Assert.Equal(key, again);
        // The expected order is pencil (a purchase), then marker (a cart add), then ballpoint
        // before felt by name. Felt comes last despite display order 1, so display order plays no
        // part here.
        Assert.Equal([pencil, marker, ballpoint, felt], products.Select(p => p.Id));
    }

    [Fact]
    public async Task Suggestions_match_a_name_written_with_đ()
    {
        await AddProductAsync("Bút bi xanh");
        var lamp = await AddProductAsync("Đèn học LED");
        await AddProductAsync("Vở kẻ ngang");

        // The lower-case message has to match the capital Đ in the name. Only the lamp matches, so
        // the fallback is not used.
        var (_, products) = await Get<IChatProductSuggestService>().GetSuggestionsAsync("đèn học");

        Assert.Equal(lamp, Assert.Single(products).Id);
    }

    [Fact]
    public async Task Suggestions_without_a_match_come_from_the_first_40_active_by_display_order()
    {
        // Forty active products with display orders 0 to 39, one more active at order 40 and one
        // inactive.
        for (var i = 0; i < 40; i++)
            await AddProductAsync($"Sổ {i:D2}", order: i);
        await AddProductAsync("Bìa", order: 40);
        await AddProductAsync("Ảnh", active: false);
        var suggest = Get<IChatProductSuggestService>();

        // take: 100 yields only Sổ 00 to Sổ 23 and take: 0 yields just Sổ 00, so here take is held
        // between 1 and 24.
        var (_, products) = await suggest.GetSuggestionsAsync("xin chào", take: 100);
        var (_, one) = await suggest.GetSuggestionsAsync("xin chào", take: 0);

        Assert.Equal(Enumerable.Range(0, 24).Select(i => $"Sổ {i:D2}"), products.Select(p => p.Name));
        Assert.Equal("Sổ 00", Assert.Single(one).Name);
    }

    [Fact]
    public async Task Cover_image_is_main_gallery_image_else_lowest_gallery_id_else_catalog_image()
    {
        // Three cases. A has a gallery with an IsMain image at the higher id, B has a gallery with
        // no main image, and C has only its catalog image.
        var withMain = await AddProductAsync("A", image: "a.jpg");
        var galleryOnly = await AddProductAsync("B", image: "b.jpg");
        var catalogOnly = await AddProductAsync("C", image: "c.jpg");
        _db.ProductImages.AddRange(
            new ProductImage { ProductId = withMain, ImageUrl = "a1.jpg" },
            new ProductImage { ProductId = withMain, ImageUrl = "a2.jpg", IsMain = true },
            new ProductImage { ProductId = galleryOnly, ImageUrl = "b1.jpg", IsMain = false },
            new ProductImage { ProductId = galleryOnly, ImageUrl = "b2.jpg" });
        await _db.SaveChangesAsync();
        var read = Get<AppReadDbContext>();

        // The result is keyed by product id. The expected a2.jpg shows IsMain beating the lower
        // id, b1.jpg shows the lowest id winning, and c.jpg shows the catalog fallback.
        var covers = await ProductImageUrlResolver.GetPrimaryImageUrlsAsync(read, [withMain, galleryOnly, catalogOnly]);

        Assert.Equal(["a2.jpg", "b1.jpg", "c.jpg"], new[] { withMain, galleryOnly, catalogOnly }.Select(id => covers[id]));
        // An empty id list gives an empty result.
        Assert.Empty(await ProductImageUrlResolver.GetPrimaryImageUrlsAsync(read, []));
    }
}
