/*
 * Declares the repository contract: lookups, and listings shaped by an optional query-mapping
 * function. It also covers offset and key-set paging, and adds and removes whose save flag decides
 * whether changes are written at once or left for SaveChangesAsync.
 */
using System.Linq.Expressions;

using FenbeRen.Zero.Shared;

namespace FenbeRen.Zero.Core;

/// <summary>
/// Repository operations over one entity set, keyed by TKey.
/// </summary>
public interface IRepository<TKey, TEntity>
{
    Task<TEntity> FindAsync(TKey key);

    Task<IList<TEntity>> ListAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>>? mapQuery = null);

    Task<IList<TEntity>> TopAsync(int limit, Func<IQueryable<TEntity>, IQueryable<TEntity>>? mapQuery = null);

    Task<PagedList<TEntity>> PaginateAsync(int pageIndex, int pageSize, Func<IQueryable<TEntity>, IQueryable<TEntity>>? mapQuery = null, Func<IQueryable<TEntity>, Task<int>>? countRowsAsync = null);

    /// <summary>
    /// Key-set paging needs an ordered query. The seek filter is meant to skip past the last key of
    /// the previous page.
    /// </summary>
    Task<KeySetPaged<TEntity>> PaginateByKeySetAsync(int pageSize, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> mapQuery, Expression<Func<TEntity, bool>>? seek = null);

    Task AddAsync(TEntity entity, bool save);

    Task AddRangeAsync(IEnumerable<TEntity> entities, bool save);

    Task RemoveAsync(TEntity entity, bool save);

    Task RemoveRangeAsync(IEnumerable<TEntity> entities, bool save);

    Task SaveChangesAsync();
}
