/*
 * Runs the library end to end against an in-memory SQLite database, which UseSqlServerStandIn
 * swaps in for both contexts. The program creates the schema, seeds addresses from a JSON file,
 * and stores four active products, one inactive product and two gallery images. It then asks the
 * suggestion service about a message, validates an add-to-cart request for the first suggestion,
 * and records a cart add and a purchase under the returned intent key. Last, it asks again with
 * the same message, so the two printouts show how the recorded counts change the ranking.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ObsaDex.Application.Common.Abstractions;
using ObsaDex.Application.Contracts.Cart;
using ObsaDex.Application.Contracts.Chat;
using ObsaDex.Domain;
using ObsaDex.Infrastructure;
using ObsaDex.Infrastructure.Persistence;
using ObsaDex.Infrastructure.Seeding;
using ObsaDex.Stubs;

// Usage: dotnet run --project examples/ObsaDex.Example -- [addresses.json] ["message"]
var addressesPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "vietnam_addresses.json");
// The first argument is the address file, defaulting to one beside the binary; the second is the
// chat message.
var message = args.Length > 1 ? args[1] : "Tôi muốn mua bút";

var services = new ServiceCollection()
    .AddLogging(b => b.AddConsole().AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning));
// UseSqlServerStandIn has to come after AddObsaDexInfrastructure, because it removes the context
// options that call registered.
services.AddObsaDexInfrastructure(new ConfigurationBuilder().Build()).UseSqlServerStandIn();

await using var provider = services.BuildServiceProvider();
await using var scope = provider.CreateAsyncScope();
var sp = scope.ServiceProvider;
var db = sp.GetRequiredService<AppDbContext>();
// The schema has to exist before seeding; it comes from the model, including the unique
// (IntentKey, ProductId) index.
await db.Database.EnsureCreatedAsync();

// If the file is missing, the tests show nothing is imported and no exception is thrown, so the
// count below prints 0.
await VietnamAddressSeeder.SeedIfEmptyAsync(db, addressesPath, sp.GetRequiredService<ILogger<Program>>());
Console.WriteLine($"VietnamAddresses: {await db.VietnamAddresses.CountAsync()} rows");

// The cast relies on IUnitOfWork resolving to UnitOfWork, as RegistrationTests checks; it is
// needed to reach Context.
var unitOfWork = (UnitOfWork)sp.GetRequiredService<IUnitOfWork>();
// The lamp is kept in a variable so its generated Id can be read after the first save.
var lamp = new Product { Name = "Đèn học LED", Price = 250000m, IsActive = true, DisplayOrder = 4, ImageUrl = "/img/den-hoc.jpg" };
unitOfWork.Context.Products.AddRange(
    new Product { Name = "Bút bi xanh", Price = 5000m, IsActive = true, DisplayOrder = 1, ImageUrl = "/img/but-bi.jpg" },
    new Product { Name = "Bút chì 2B", Price = 4000m, IsActive = true, DisplayOrder = 2 },
    new Product { Name = "Vở kẻ ngang 96 trang", Price = 12000m, IsActive = true, DisplayOrder = 3 },
    lamp,
    new Product { Name = "Bút máy cũ", Price = 90000m, IsActive = false, DisplayOrder = 5 });
// This save assigns lamp.Id, which the images below need; that is why there are two saves.
await unitOfWork.SaveChangesAsync();
// The IsMain image wins over the lower-id one when the cover is chosen, as the resolver test
// shows.
unitOfWork.Context.ProductImages.AddRange(
    new ProductImage { ProductId = lamp.Id, ImageUrl = "/img/den-hoc-1.jpg" },
    new ProductImage { ProductId = lamp.Id, ImageUrl = "/img/den-hoc-main.jpg", IsMain = true });
await unitOfWork.SaveChangesAsync();

var suggest = sp.GetRequiredService<IChatProductSuggestService>();
var (intentKey, products) = await suggest.GetSuggestionsAsync(message);
Print("Suggestions", intentKey, products);

// products[0] needs at least one suggestion. With active products stored, the no-match fallback
// still returns some. The returned intent key is passed on so the metrics land on the same key.
var request = new AddToCartRequest { ProductId = products[0].Id, Quantity = 1, IntentKey = intentKey };
var validation = await sp.GetRequiredService<IValidator<AddToCartRequest>>().ValidateAsync(request);
// Per RegistrationTests, the validator rejects ProductId 0, Quantity 0 or 1000, and an intent key
// of 65 characters.
Console.WriteLine(validation.IsValid ? $"Add to cart of #{request.ProductId}: valid" : $"Add to cart invalid: {validation}");
if (validation.IsValid)
{
    var metrics = sp.GetRequiredService<IChatIntentMetricService>();
    // Both calls count on the single row for this key and product; purchases rank first, then cart
    // adds.
    await metrics.RecordCartAddAsync(intentKey, request.ProductId);
    await metrics.RecordPurchasesAsync(intentKey, [request.ProductId]);
}

(intentKey, products) = await suggest.GetSuggestionsAsync(message);
// The same message yields the same key, so the product just bought should now rank first among the
// matches.
Print("Suggestions after the cart add and purchase", intentKey, products);

static void Print(string title, string intentKey, List<ChatSuggestProductDto> products)
{
    Console.WriteLine($"{title} for intent \"{intentKey}\":");
    foreach (var p in products)
        Console.WriteLine($"  #{p.Id} {p.Name} {p.Price:0} đ {p.ImageUrl}");
}
