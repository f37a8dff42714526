/*
 * Shared destroyable entity with a health value. Spawning refills health to maxStat, so reused
 * objects come back at full health. Health at or below zero counts as dead, and ShDie by default
 * destroys the entity.
 */
using UnityEngine;

public class ShDestroyable : ShEntity
{
    public SvDestroyable svDestroyable;
    [System.NonSerialized] public float health;
    [SerializeField] public float maxStat = 20f;

    public ShDestroyable() { }

    public virtual void RestoreStats()
    {
        health = maxStat;
    }

    public bool IsDead()
    {
        return health <= 0f;
    }

    public virtual void ShDie()
    {
        this.Destroy();
    }

    public override void Spawn(Vector3 position, Quaternion rotation, Transform placeT)
    {
        RestoreStats(); // For pooling
        base.Spawn(position, rotation, placeT);
    }
}
