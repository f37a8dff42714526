using System.Collections.ObjectModel;

// A collection that uses the entity index as the item key
public class IndexCollection<TItem> : KeyedCollection<int, TItem> where TItem : ShEntity
{
    protected override int GetKeyForItem(TItem item)
    {
        // Keyed by entity index. Adding a second item with the same index throws
        // ArgumentException.
        return item.index;
    }
}
