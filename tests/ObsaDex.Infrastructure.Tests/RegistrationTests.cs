/*
 * Checks AddObsaDexInfrastructure without UseSqlServerStandIn. It verifies which implementation
 * each interface resolves to, and that both contexts use SQL Server with the configured connection
 * string or a LocalDB default. It also pins the bounds of the add-to-cart validator. The tests
 * only inspect how the contexts are configured and run the validator; they issue no queries.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObsaDex.Application.Common.Abstractions;
using ObsaDex.Application.Contracts.Cart;
using ObsaDex.Application.Contracts.Chat;
using ObsaDex.Infrastructure;
using ObsaDex.Infrastructure.Persistence;
using ObsaDex.Infrastructure.Services;
using ObsaDex.Infrastructure.Validation;

namespace ObsaDex.Infrastructure.Tests;

public class RegistrationTests
{
    /// <summary>
    /// A null connection string leaves ConnectionStrings:DefaultConnection unset, so the
    /// registration takes its fallback path.
    /// </summary>
    private static IServiceScope Scope(string? connectionString)
    {
        var settings = new Dictionary<string, string?>();
        if (connectionString != null)
            settings["ConnectionStrings:DefaultConnection"] = connectionString;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        return new ServiceCollection().AddObsaDexInfrastructure(configuration)
            .BuildServiceProvider().CreateScope();
    }

    [Fact]
    public void Registers_services_and_both_contexts_on_sql_server()
    {
        // Only compared, never connected to; StartsWith lets the stored string carry more text
        // after the configured value.
        const string cs = "Data Source=db.example;Initial Catalog=Shop;Integrated Security=True";
        using var scope = Scope(cs);
        var sp = scope.ServiceProvider;
        Assert.IsType<UnitOfWork>(sp.GetRequiredService<IUnitOfWork>());
        Assert.IsType<ChatIntentMetricService>(sp.GetRequiredService<IChatIntentMetricService>());
        Assert.IsType<ChatProductSuggestService>(sp.GetRequiredService<IChatProductSuggestService>());
        Assert.IsType<AddToCartRequestValidator>(sp.GetRequiredService<IValidator<AddToCartRequest>>());
        foreach (var db in new DbContext[] { sp.GetRequiredService<AppDbContext>(), sp.GetRequiredService<AppReadDbContext>() })
        {
            Assert.True(db.Database.IsSqlServer());
            Assert.StartsWith(cs, db.Database.GetConnectionString());
        }
    }

    [Fact]
    public void Falls_back_to_localdb_without_a_connection_string()
    {
        using var scope = Scope(null);
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // With no configured string, the context's connection string contains "(localdb)".
        Assert.Contains("(localdb)", db.Database.GetConnectionString());
    }

    /// <summary>
    /// The rows pin the bounds. ProductId 0 fails, Quantity 0 and 1000 fail while 999 passes, a
    /// 65-character key fails while 64 passes, and a null key passes.
    /// </summary>
    [Theory]
    [InlineData(1, 1, null, true)]
    [InlineData(0, 1, null, false)]
    [InlineData(1, 0, null, false)]
    [InlineData(1, 1000, null, false)]
    [InlineData(1, 1, 65, false)]
    [InlineData(1, 999, 64, true)]
    public void Validates_add_to_cart_requests(int productId, int quantity, object? key, bool valid)
    {
        using var scope = Scope(null);
        var validator = scope.ServiceProvider.GetRequiredService<IValidator<AddToCartRequest>>();
        var request = new AddToCartRequest
        {
            ProductId = productId,
            Quantity = quantity,
            IntentKey = key is int length ? new string('k', length) : (string?)key,
        };
        Assert.Equal(valid, validator.Validate(request).IsValid);
    }
}
