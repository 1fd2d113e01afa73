using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

using FenbeRen.Zero.Shared;

namespace FenbeRen.Zero.DAL;

public static class IPaginatedListQueryExtensions
{
    /// <summary>
    /// paging implemented by Skip-Take and actually get the record count from database
    /// which may not be a good design since the count eventually would be expected in most cases
    /// especially in a front-end data grid (master-detail pattern)
    /// Hence to add a overload function to avoid this database query
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="source"></param>
    /// <param name="pageIndex"></param>
    /// <param name="pageSize"></param>
    /// <param name="countRowsAsync"></param>
    /// <returns></returns>
    public static async Task<PagedList<T>> RetrievePagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize, Func<IQueryable<T>, Task<int>>? countRowsAsync)

    {
        // pageIndex is 1-based. For example, pageIndex 3 with pageSize 20 skips 40 rows. pageIndex
        // 0 gives a negative skip.
        var items = await source.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToListAsync();
        // The count uses the unpaged source, so it is the total number of rows and not just this
        // page.
        var count = countRowsAsync == null ? await source.CountAsync() : await countRowsAsync(source);
        return new PagedList<T>(items, count, pageIndex, pageSize);
    }

    /// <summary>
    /// The caller passes a known count, so no count query is sent to the database.
    /// </summary>
    public static async Task<PagedList<T>> RetrievePagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize, int count)

    {
        var items = await source.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToListAsync();
        return new PagedList<T>(items, count, pageIndex, pageSize);
    }

    public static async Task<KeySetPaged<T>> PaginateByKeySetAsync<T>(this IOrderedQueryable<T> source, int pageSize, Expression<Func<T, bool>>? seek)
    {
        var q = seek != null ? source.Where(seek) : source;
        return await q.RetrieveKeysetPagedListCoreAsync(pageSize);
    }
    //     hasNext 的好处在于可以在处理下一页数据时候，如果为false,则提前终止，而不用进行count查询数据库
    static async Task<KeySetPaged<T>> RetrieveKeysetPagedListCoreAsync<T>(this IQueryable<T> source, int pageSize)
    {
        // One extra row is fetched to learn whether a next page exists. With pageSize 10, 11 rows
        // are read, and the 11th is dropped before returning.
        var items = await source.Take(pageSize + 1).ToListAsync();
        bool hasNext = items.Count > pageSize;
        if (hasNext)
        {
            items.RemoveAt(pageSize);
        }

        return new KeySetPaged<T>(items, hasNext);
    }
}
