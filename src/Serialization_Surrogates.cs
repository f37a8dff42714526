/*
 * Serialization surrogates that let a formatter write and read Unity's Vector3 and Quaternion as
 * named float fields x, y, z and, for Quaternion, w, once they are registered with a surrogate
 * selector.
 */
using System.Runtime.Serialization;
using UnityEngine;

internal sealed class Vector3SerializationSurrogate : ISerializationSurrogate
{

    public Vector3SerializationSurrogate()
    {
    }

    public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
    {
        // The field names written here must match the names read back in SetObjectData.
        Vector3 v3 = (Vector3)obj;
        info.AddValue("x", v3.x);
        info.AddValue("y", v3.y);
        info.AddValue("z", v3.z);
    }

    public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
    {
        // The cast unboxes a copy, so the filled value must be returned; changes to v3 do not
        // reach obj.
        Vector3 v3 = (Vector3)obj;
        v3.x = (float)info.GetValue("x", typeof(float));
        v3.y = (float)info.GetValue("y", typeof(float));
        v3.z = (float)info.GetValue("z", typeof(float));
        return v3;
    }

}

internal sealed class QuaternionSerializationSurrogate : ISerializationSurrogate
{

    public QuaternionSerializationSurrogate()
    {
    }

    public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
    {
        Quaternion q = (Quaternion)obj;
        info.AddValue("x", q.x);
        info.AddValue("y", q.y);
        info.AddValue("z", q.z);
        info.AddValue("w", q.w);
    }

    public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
    {
        // As with Vector3, q is a copy and only the returned box carries the result.
        Quaternion q = (Quaternion)obj;
        q.x = (float)info.GetValue("x", typeof(float));
        q.y = (float)info.GetValue("y", typeof(float));
        q.z = (float)info.GetValue("z", typeof(float));
        q.w = (float)info.GetValue("w", typeof(float));
        return q;
    }

}
