/*
 * Generic repository over one entity set of an EF Core context. Query methods start from the whole
 * set and let callers reshape it through a mapQuery delegate before execution, and TopAsync builds
 * on ListAllAsync. Add and remove methods only stage changes unless save is true, so several calls
 * can be committed together by one SaveChangesAsync.
 */
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

using FenbeRen.Zero.Core;
using FenbeRen.Zero.Shared;

namespace FenbeRen.Zero.DAL;

public abstract class EFCoreRepoBase<TDbContext, TKey, TEntity> : IRepository<TKey, TEntity>
    where TDbContext : DbContext
    where TEntity : class
{

    protected readonly TDbContext _dbContext;

    public EFCoreRepoBase(TDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async virtual Task<TEntity> FindAsync(TKey key)
    {
        // Set.FindAsync checks entities already tracked by the context before querying, and yields
        // null when no row has the key.
        return await _dbContext.Set<TEntity>().FindAsync(key);
    }

    public async Task<IList<TEntity>> ListAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>>? mapQuery = null)
    {
        IQueryable<TEntity> q = _dbContext.Set<TEntity>().AsQueryable();

        if (mapQuery != null)
        {
            q = mapQuery(q);
        }
        return await q.ToListAsync();
    }

    public async Task<IList<TEntity>> TopAsync(int limit, Func<IQueryable<TEntity>, IQueryable<TEntity>>? mapQuery = null)
    {
        // The caller's mapQuery runs first and Take last. For example, an ordering followed by
        // limit 10 returns the first 10 ordered rows, not an arbitrary 10 that are then ordered.
        return await ListAllAsync(q =>
        {
            if (mapQuery != null)
            {
                q = mapQuery(q);
            }
            q = q.Take(limit);
            return q;
        });
    }

    public async Task<PagedList<TEntity>> PaginateAsync(int pageIndex, int pageSize, Func<IQueryable<TEntity>, IQueryable<TEntity>>? mapQuery = null, Func<IQueryable<TEntity>, Task<int>>? countRowsAsync = null)
    {
        IQueryable<TEntity> q = _dbContext.Set<TEntity>().AsQueryable();
        if (mapQuery != null)
        {
            q = mapQuery(q);
        }
        // pageIndex is 1-based: pageIndex 3 with pageSize 20 skips 40 rows. A null countRowsAsync
        // counts the mapped query with a second database call.
        return await q.RetrievePagedListAsync(pageIndex, pageSize, countRowsAsync);
    }

    public async Task<KeySetPaged<TEntity>> PaginateByKeySetAsync(int pageSize, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> mapQuery, Expression<Func<TEntity, bool>>? seek = null)
    {
        IQueryable<TEntity> q = _dbContext.Set<TEntity>().AsQueryable();

        // Here mapQuery is required and must return an ordered query. seek is applied after
        // ordering to keep only rows past the previous page's last key.
        var orderedQ = mapQuery(q);

        return await orderedQ.PaginateByKeySetAsync(pageSize, seek);
    }

    // Add Entity into context
    public async virtual Task AddAsync(TEntity entity, bool save)
    {
        _dbContext.Add(entity);
        if (save)
        {
            await _dbContext.SaveChangesAsync();
        }
    }

    // Batch Add Entities into context
    public async Task AddRangeAsync(IEnumerable<TEntity> entities, bool save)
    {
        _dbContext.AddRange(entities);
        if (save)
        {
            await _dbContext.SaveChangesAsync();
        }
    }

    public async virtual Task RemoveAsync(TEntity entity, bool save)
    {
        _dbContext.Remove(entity);
        if (save)
        {
            await _dbContext.SaveChangesAsync();
        }
    }

    public async Task RemoveRangeAsync(IEnumerable<TEntity> entities, bool save)
    {
        _dbContext.RemoveRange(entities);
        if (save)
        {
            await _dbContext.SaveChangesAsync();
        }
    }

    public async virtual Task SaveChangesAsync()
    {
        await _dbContext.SaveChangesAsync();
    }
}
