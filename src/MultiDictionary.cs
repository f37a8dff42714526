/*
 * Dictionaries keyed by two or three keys, built as nested Dictionary layers, with enumerators
 * that walk every stored value. The indexer setter creates missing inner layers on demand, and
 * Remove prunes any layer it empties, so no empty inner dictionary is kept; the enumerators rely
 * on that when they step into the next outer entry. Enumeration yields only values, not keys, in
 * each dictionary's own order.
 */
using System.Collections;
using System.Linq;
using System.Collections.Generic;

public class MultiDictionary<K1, K2, V> : IEnumerable
{

    private readonly Dictionary<K1, Dictionary<K2, V>> map = new Dictionary<K1, Dictionary<K2, V>>();

    /// <summary>
    /// Reading throws KeyNotFoundException when either key is absent; check ContainsKey first.
    /// </summary>
    public V this[K1 key1, K2 key2]
    {
        get
        {
            return map[key1][key2];
        }

        set
        {
            if (!map.ContainsKey(key1))
                map[key1] = new Dictionary<K2, V>();
            map[key1][key2] = value;
        }
    }

    public bool ContainsKey(K1 key1, K2 key2)
    {
        // The outer key is checked first so the inner lookup never runs on a missing entry.
        return map.ContainsKey(key1) && map[key1].ContainsKey(key2);
    }

    public bool Remove(K1 key1, K2 key2)
    {
        if (ContainsKey(key1, key2))
        {
            map[key1].Remove(key2);
            // Drops the inner dictionary once its last entry goes, keeping the no-empty-layer rule
            // the enumerator needs.
            if (map[key1].Count == 0)
                map.Remove(key1);
            return true;
        }
        return false;
    }

    #region IEnumerable

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public MultiDictionaryEnum<K1, K2, V> GetEnumerator()
    {
        return new MultiDictionaryEnum<K1, K2, V>(map);
    }

    #endregion IEnumerable
    
    public void Clear()
    {
        map.Clear();
    }

}

public sealed class MultiDictionaryEnum<K1, K2, V> : IEnumerator
{

    private readonly Dictionary<K1, Dictionary<K2, V>> map;
    /// <summary>
    /// i1 indexes the outer entry and i2 the inner one; i2 starts at -1 so the first MoveNext lands
    /// on (0, 0).
    /// </summary>
    private int i1;
    private int i2 = -1;

    public MultiDictionaryEnum(Dictionary<K1, Dictionary<K2, V>> map)
    {
        this.map = map;
    }

    /// <summary>
    /// Example: for {a: {x, y}, b: {z}} successive calls yield x at (0, 0) and y at (0, 1); then i2
    /// reaches 2, so it moves to (1, 0) for z, and the next call pushes i1 to 2 and returns false.
    /// An empty map fails the first check before any ElementAt call.
    /// </summary>
    public bool MoveNext()
    {
        if (i1 >= map.Count)
            return false;
        ++i2;
        if (i2 >= map.ElementAt(i1).Value.Count)
        {
            ++i1;
            if (i1 >= map.Count)
                return false;
            i2 = 0;
        }
        return true;
    }

    public void Reset()
    {
        i1 = 0;
        i2 = -1;
    }

    object IEnumerator.Current => Current;

    /// <summary>
    /// Valid only after MoveNext has returned true.
    /// </summary>
    public V Current => map.ElementAt(i1).Value.ElementAt(i2).Value;

}

public class MultiDictionary<K1, K2, K3, V> : IEnumerable
{

    private readonly Dictionary<K1, Dictionary<K2, Dictionary<K3, V>>> map = new Dictionary<K1, Dictionary<K2, Dictionary<K3, V>>>();

    public V this[K1 key1, K2 key2, K3 key3]
    {
        get
        {
            return map[key1][key2][key3];
        }

        set
        {
            if (!map.ContainsKey(key1))
                map[key1] = new Dictionary<K2, Dictionary<K3, V>>();
            if (!map[key1].ContainsKey(key2))
                map[key1][key2] = new Dictionary<K3, V>();
            map[key1][key2][key3] = value;
        }
    }

    public bool ContainsKey(K1 key1, K2 key2, K3 key3)
    {
        return map.ContainsKey(key1) && map[key1].ContainsKey(key2) && map[key1][key2].ContainsKey(key3);
    }

    public bool Remove(K1 key1, K2 key2, K3 key3)
    {
        if (ContainsKey(key1, key2, key3))
        {
            map[key1][key2].Remove(key3);
            // Pruning runs innermost first, so removing the last value under key1 clears both of
            // its layers.
            if (map[key1][key2].Count == 0)
                map[key1].Remove(key2);
            if (map[key1].Count == 0)
                map.Remove(key1);
            return true;
        }
        return false;
    }

    #region IEnumerable

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public MultiDictionaryEnum<K1, K2, K3, V> GetEnumerator()
    {
        return new MultiDictionaryEnum<K1, K2, K3, V>(map);
    }

    #endregion IEnumerable

    public void Clear()
    {
        map.Clear();
    }

}

public sealed class MultiDictionaryEnum<K1, K2, K3, V> : IEnumerator
{

    private readonly Dictionary<K1, Dictionary<K2, Dictionary<K3, V>>> map;
    private int i1;
    private int i2;
    private int i3 = -1;

    public MultiDictionaryEnum(Dictionary<K1, Dictionary<K2, Dictionary<K3, V>>> map)
    {
        this.map = map;
    }

    /// <summary>
    /// Same scheme one level deeper: i3 steps through the innermost dictionary, then i2 advances,
    /// and only when the middle layer runs out does i1 move on, with the lower indexes reset to 0.
    /// </summary>
    public bool MoveNext()
    {
        if (i1 >= map.Count) return false;
        ++i3;
        if (i3 >= map.ElementAt(i1).Value.ElementAt(i2).Value.Count)
        {
            ++i2;
            if (i2 >= map.ElementAt(i1).Value.Count)
            {
                ++i1;
                if (i1 >= map.Count)
                    return false;
                i2 = 0;
            }
            i3 = 0;
        }
        return true;
    }

    public void Reset()
    {
        // Back to the start state, where the next MoveNext lands on (0, 0, 0).
        i1 = i2 = 0;
        i3 = -1;
    }

    object IEnumerator.Current => Current;

    public V Current => map.ElementAt(i1).Value.ElementAt(i2).Value.ElementAt(i3).Value;

}
