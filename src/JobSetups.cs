/*
 * Serializable data records for places, jobs and random spawn pools, filled in through Unity's
 * serializer and read by other code.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class Place
{

    public Transform transform;
    public ShExit mainDoor;
    public Transform playerWaypoints, vehicleWaypoints;

    public Place()
    {
    }

    public byte GetIndex()
    {
        // The index is the place's position among its siblings; the byte cast wraps indexes above
        // 255.
        return (byte)transform.GetSiblingIndex();
    }

}

[Serializable]
public sealed class JobInfo
{

    public string jobName;
    public string jobDescription;
    public sbyte gangIndex;
    public ShInventoryItem[] items;
    public bool updateDefaults;
    public int maxCount;
    public float spawnRate;
    /// <summary>
    /// Kept out of serialization, so it holds only a runtime value.
    /// </summary>
    [NonSerialized]
    public int count;

    public JobInfo()
    {
    }

}

[Serializable]
public sealed class RandomInfo
{

    public byte jobIndex;

    public int poolSize;
    public GameObject[] vehicles;

    public RandomInfo()
    {
    }

}
