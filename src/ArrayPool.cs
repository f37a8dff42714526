using System.Collections.Generic;

// A pool of reusable arrays
public abstract class ArrayPool<T> where T : class
{
    /// <summary>
    /// Arrays are handed out in the order they were returned.
    /// </summary>
    private Queue<T> queue = new Queue<T>();

    // Create a new array
    protected abstract T Create(int size);

    // Take an array from the pool, or create one if the pool is empty
    public T Get(int size)
    {
        // size only matters when a new array is created. A pooled array is handed out as it is.
        if (queue.Count > 0)
        {
            return queue.Dequeue();
        }

        return Create(size);
    }

    // Give an array back to the pool
    public void Return(T obj)
    {
        // Null is ignored, so the queue never holds null.
        if (obj != null)
        {
            queue.Enqueue(obj);
        }
    }
}

// A pool for creating byte arrays with less garbage generation
public class ByteArrayPool : ArrayPool<byte[]>
{
    // The default byte array pool
    public static readonly ByteArrayPool Instance = new ByteArrayPool();

    // Create a new array
    protected override byte[] Create(int size)
    {
        // Returned arrays keep their old contents, since Get doesn't clear them.
        return new byte[size];
    }
}

// A pool for creating float arrays with less garbage generation
public class FloatArrayPool : ArrayPool<float[]>
{
    // The default float array pool
    public static readonly FloatArrayPool Instance = new FloatArrayPool();

    // Create a new array
    protected override float[] Create(int size)
    {
        return new float[size];
    }
}
