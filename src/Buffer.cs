/*
 * Pool of prefab instances reused in a ring: Initialize creates capacity copies up front, and each
 * Increment or GetNext moves to the next slot, wrapping back to 0 after slot capacity-1.
 */
using UnityEngine;

public abstract class Buffer : MonoBehaviour
{

    protected int capacity;
    protected int index;
    protected GameObject[] buffer;

    public virtual void Initialize(GameObject prefab, int maxCapacity)
    {
        capacity = maxCapacity;
        buffer = new GameObject[capacity];
        for (index = 0; index < capacity; ++index)
            buffer[index] = Instantiate(prefab);
        // Left at -1 so the first Increment lands on slot 0.
        index = -1;
    }

    public void Increment()
    {
        index = (index + 1) % capacity;
    }

    public GameObject GetNext()
    {
        Increment();
        return buffer[index];
    }

}
