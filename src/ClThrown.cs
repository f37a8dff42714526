/*
 * Client-side thrown object. On destroy it spawns its optional destroy prefab at the entity's pose
 * and removes that copy after five seconds, then runs the base destroy.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ClThrown : ClPhysical
{
    [SerializeField] GameObject destroyPrefab;

    public ClThrown() { }

    public override void Destroy()
    {
        if (destroyPrefab)
        {
            Object.Destroy(Object.Instantiate(destroyPrefab, entity.GetPosition(), entity.GetRotation()), 5f);
        }
        base.Destroy();
    }
}
