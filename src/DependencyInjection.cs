/*
 * Registers the infrastructure services: two SQL Server database contexts that share one
 * connection string, a unit of work, the two chat services and the FluentValidation validators in
 * this assembly. Every registration here is scoped, so each scope gets its own contexts and
 * services.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObsaDex.Application.Common.Abstractions;
using ObsaDex.Application.Contracts.Chat;
using ObsaDex.Infrastructure.Persistence;
using ObsaDex.Infrastructure.Services;
using ObsaDex.Infrastructure.Validation;

namespace ObsaDex.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddObsaDexInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // When no "DefaultConnection" entry is configured, a local SQL Server instance with
        // Windows authentication is used.
        var connectionString =
            configuration.GetConnectionString("DefaultConnection")
            ?? "Server=(localdb)\\MSSQLLocalDB;Database=ObsaDex;Trusted_Connection=True;TrustServerCertificate=True";

        services.AddDbContext<AppDbContext>(options =>
            options.UseSqlServer(connectionString),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        // The read context turns off change tracking for its queries, so entities it returns are
        // not saved by it.
        services.AddDbContext<AppReadDbContext>(options =>
                options
                    .UseSqlServer(connectionString)
                    .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped<IChatIntentMetricService, ChatIntentMetricService>();
        services.AddScoped<IChatProductSuggestService, ChatProductSuggestService>();

        // This scans the assembly that holds this validator, so validators added there are
        // registered with no change to this method.
        services.AddValidatorsFromAssemblyContaining<AddToCartRequestValidator>(ServiceLifetime.Scoped);

        return services;
    }
}
