using System.Collections.ObjectModel;

// A collection that uses the entity ID as the item key
public class IDCollection<TItem> : KeyedCollection<int, TItem> where TItem : ShEntity
{
    protected override int GetKeyForItem(TItem item)
    {
        // Keyed by entity ID. Adding a second item with the same ID throws ArgumentException.
        return item.ID;
    }
}
