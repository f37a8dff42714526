using System.Collections.Generic;
using UnityEngine;

// A queue collection such that items have a timeout.
public class FlushQueue<T>
{
    private float timeout;
    /// <summary>
    /// Each item is paired with the Time.time of its Add. Time.time never decreases, so the front
    /// is always the oldest.
    /// </summary>
    private Queue<KeyValuePair<T, float>> items = new Queue<KeyValuePair<T, float>>();

    public FlushQueue(float timeout)
    {
        this.timeout = timeout;
    }

    // Add an item to the queue
    public void Add(T item)
    {
        items.Enqueue(new KeyValuePair<T, float>(item, Time.time));
    }

    // Flush old items
    public void Flush()
    {
        // Removes items older than timeout from the front. With timeout 5 at time 12, items added
        // before 7 go.
        float t = Time.time - timeout;

        while (items.Count > 0)
        {
            if (items.Peek().Value < t)
            {
                items.Dequeue();
            }
            else
            {
                break;
            }
        }
    }

    // Check if the queue contains an item
    public bool Contains(T item)
    {
        if (items.Count > 0)
        {
            // Contains also sees expired items until Flush runs.
            KeyValuePair<T, float>[] arr = items.ToArray();

            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i].Key.Equals(item))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
