namespace FenbeRen.Zero.Shared;

/// <summary>
/// One offset page: its items, the total row count, the 1-based page index and the page size.
/// </summary>
public class PagedList<T>
{
    public PagedList(IList<T> items, int totalCount, int pageIndex, int pageSize)
    {
        this.Items = items;
        this.TotalCount = totalCount;
        this.PageIndex = pageIndex;
        this.PageSize = pageSize;
    }

    public IList<T> Items { get; }

    public int TotalCount { get; }

    public int PageIndex { get; }

    public int PageSize { get; }
}
