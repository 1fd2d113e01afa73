/*
 * Registers the data layer for dependency injection: the context, a host pre-run hook, and a
 * scoped transactional executor bound to that context. It also adds singleton
 * DbContextOnModelCreatingConfigurer entries, which the context reads when building its model.
 * Overloads without a context type parameter target AsZeroDbContext, and the obsolete names
 * forward to AddZeroDal.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using FenbeRen.Zero.Core;

namespace FenbeRen.Zero.DAL;

public static class FenbeRenZeroDalServiceExtensions
{
    public static IServiceCollection AddZeroDal<TDbContext, THostPreRun>(this IServiceCollection services, Action<DbContextOptionsBuilder> buildOpts) where TDbContext : DbContext where THostPreRun : class, IHostPreRun
    {
        // When the context type is already registered, AddDbContext is skipped, so the existing
        // options stay and buildOpts is unused.
        if (!services.Any(d => d.ServiceType == typeof(TDbContext)))
        {
            // Both the context and its options get a scoped lifetime.
            services.AddDbContext<TDbContext>(buildOpts, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        }
        services.AddHostPreRun<THostPreRun>();
        // Each call adds another ITransactionalExecutor registration. Resolving a single instance
        // yields the last one added.
        services.AddScoped<ITransactionalExecutor, TransactionalExecutor<TDbContext>>();
        return services;
    }

    [Obsolete("use AddZeroDal() intead.")]
    public static IServiceCollection AddFenbeRenZeroDal<TDbContext, THostPreRun>(this IServiceCollection services, Action<DbContextOptionsBuilder> buildOpts) where TDbContext : DbContext where THostPreRun : class, IHostPreRun
    {
        return AddZeroDal<TDbContext, THostPreRun>(services, buildOpts);
    }
    public static IServiceCollection AddZeroDal(this IServiceCollection services, Action<DbContextOptionsBuilder> buildOpts)
    {
        return AddZeroDal<AsZeroDbContext, AsZeroDbContextHostPreRun>(services, buildOpts);
    }

    [Obsolete]
    public static IServiceCollection AddFenbeRenZeroDal(this IServiceCollection services, Action<DbContextOptionsBuilder> buildOpts)
    {
        return AddZeroDal(services, buildOpts);
    }

    public static IServiceCollection AddDbContextOnModelCreating<TDbContext>(this IServiceCollection services, int priority, Action<ModelBuilder> buildModel) where TDbContext : DbContext
    {
        var configurer = new DbContextOnModelCreatingConfigurer(priority, buildModel, typeof(TDbContext));
        // Every configurer is registered under the same service type, so all of them reach the
        // context's constructor as one IEnumerable. Nothing is deduplicated: registering the same
        // configuration twice applies it twice.
        services.AddSingleton(configurer);
        return services;
    }

    public static IServiceCollection AddDbContextOnModelCreating<TDbContext, TEntity, TEntityTypeConfig>(this IServiceCollection services, int priority)
    where TDbContext : DbContext
    where TEntity : class
    where TEntityTypeConfig : IEntityTypeConfiguration<TEntity>, new()
    {
        // The configuration object is created inside the callback when the model is built, not
        // here at registration.
        var configurer = OnModelCreatingConfigurerFactory.Create<TDbContext, TEntity, TEntityTypeConfig>(priority);
        services.AddSingleton(configurer);
        return services;
    }

    public static IServiceCollection AddDbContextOnModelCreating<TDbContext, TEntity, TEntityTypeConfig>(this IServiceCollection services, Func<TEntityTypeConfig> configFactory, int priority)
    where TDbContext : DbContext
    where TEntity : class
    where TEntityTypeConfig : IEntityTypeConfiguration<TEntity>
    {
        // configFactory is only captured here and is invoked later, during model building.
        var configurer = OnModelCreatingConfigurerFactory.Create<TDbContext, TEntity, TEntityTypeConfig>(configFactory, priority);
        services.AddSingleton(configurer);
        return services;
    }

    public static IServiceCollection AddDbContextOnModelCreating<TEntity, TEntityTypeConfig>(this IServiceCollection services, int priority)
    where TEntity : class
    where TEntityTypeConfig : IEntityTypeConfiguration<TEntity>, new()
    {
        // Same as the three-type-parameter overload, with AsZeroDbContext as the target.
        var configurer = OnModelCreatingConfigurerFactory.Create<AsZeroDbContext, TEntity, TEntityTypeConfig>(priority);
        services.AddSingleton(configurer);
        return services;
    }

    public static IServiceCollection AddDbContextOnModelCreating<TEntity, TEntityTypeConfig>(this IServiceCollection services, Func<TEntityTypeConfig> configFactory, int priority)
    where TEntity : class
    where TEntityTypeConfig : IEntityTypeConfiguration<TEntity>
    {
        var configurer = OnModelCreatingConfigurerFactory.Create<TEntity, TEntityTypeConfig>(configFactory, priority);
        services.AddSingleton(configurer);
        return services;
    }


    public static IServiceCollection AddDbContextOnModelCreating(this IServiceCollection services, int priority, Action<ModelBuilder> buildModel)
    {
        // Bound to exactly AsZeroDbContext, so a subclass of it will not run this callback.
        var configurer = new DbContextOnModelCreatingConfigurer(priority, buildModel, typeof(AsZeroDbContext));
        services.AddSingleton(configurer);
        return services;
    }
}
