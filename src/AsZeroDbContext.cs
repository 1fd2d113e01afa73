/*
 * Builds the EF Core model from registered DbContextOnModelCreatingConfigurer callbacks. It keeps
 * only the callbacks whose target type equals the context's runtime type and runs them in
 * ascending Priority order after the base setup.
 */
using Microsoft.EntityFrameworkCore;

namespace FenbeRen.Zero.DAL;

public class AsZeroDbContext : DbContext
{
    private readonly IEnumerable<DbContextOnModelCreatingConfigurer> _onModelCreatings;

    public AsZeroDbContext(IEnumerable<DbContextOnModelCreatingConfigurer> onModelCreatings, DbContextOptions<AsZeroDbContext> options) : base(options)
    {
        // The filter compares with GetType() and is evaluated lazily when OnModelCreating
        // enumerates it. A subclass therefore runs only configurers registered for its own type,
        // not for AsZeroDbContext.
        _onModelCreatings = onModelCreatings.Where(t => t.TargetDbContext == this.GetType());
    }

    protected AsZeroDbContext(IEnumerable<DbContextOnModelCreatingConfigurer> onModelCreatings, DbContextOptions options) : base(options)
    {
        _onModelCreatings = onModelCreatings.Where(t => t.TargetDbContext == this.GetType());
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        #region call onModelBuilders
        foreach (var onModelBuilder in _onModelCreatings.OrderBy(h => h.Priority))
        {
            if (onModelBuilder != null)
                onModelBuilder.Action?.Invoke(modelBuilder);
        }

        #endregion
    }

}
