/*
 * Wraps an IEntityTypeConfiguration in a DbContextOnModelCreatingConfigurer whose callback applies
 * it to the ModelBuilder. Every overload ends in the factory-based Create with three type
 * parameters. The two-type-parameter overloads default the context to AsZeroDbContext, and the
 * new()-constrained overloads supply a factory that calls the parameterless constructor.
 */
using System;

using Microsoft.EntityFrameworkCore;

namespace FenbeRen.Zero.DAL;

public static class OnModelCreatingConfigurerFactory
{
    public static DbContextOnModelCreatingConfigurer Create<TDbContext, TEntity, TEntityTypeConfig>(Func<TEntityTypeConfig> configFactory, int priority)
    where TDbContext : DbContext
    where TEntity : class
    where TEntityTypeConfig : IEntityTypeConfiguration<TEntity>
    {
        return new DbContextOnModelCreatingConfigurer(priority, mb =>
        {
            // The factory runs here, once per callback invocation at model-building time. An
            // exception from it therefore surfaces when the model is created, not at registration.
            mb.ApplyConfiguration(configFactory());
        },
        typeof(TDbContext));
    }

    public static DbContextOnModelCreatingConfigurer Create<TEntity, TEntityTypeConfig>(Func<TEntityTypeConfig> configFactory, int priority)
    where TEntity : class
    where TEntityTypeConfig : IEntityTypeConfiguration<TEntity>
    {
        return Create<AsZeroDbContext, TEntity, TEntityTypeConfig>(configFactory, priority);
    }

    public static DbContextOnModelCreatingConfigurer Create<TDbContext, TEntity, TEntityTypeConfig>(int priority)
    where TDbContext : DbContext
    where TEntity : class
    where TEntityTypeConfig : IEntityTypeConfiguration<TEntity>, new()
    {
        return Create<TDbContext, TEntity, TEntityTypeConfig>(() => new TEntityTypeConfig(), priority);
    }

    public static DbContextOnModelCreatingConfigurer Create<TEntity, TEntityTypeConfig>(int priority)
    where TEntity : class
    where TEntityTypeConfig : IEntityTypeConfiguration<TEntity>, new()
    {
        return Create<TEntity, TEntityTypeConfig>(() => new TEntityTypeConfig(), priority);
    }
}
