namespace FenbeRen.Zero.Shared;

/// <summary>
/// One key-set page: its items and whether a next page exists.
/// </summary>
public class KeySetPaged<T>
{
    public KeySetPaged(IList<T> items, bool hasNext)
    {
        this.Items = items;
        this.HasNext = hasNext;
    }

    public IList<T> Items { get; }

    public bool HasNext { get; }
}
