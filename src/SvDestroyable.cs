/*
 * Server damage and healing. Damage is ignored once dead and calls ShDie when health falls to zero
 * or below. Healing works only while alive and is capped at maxStat: 15 + 10 with a max of 20
 * gives 20.
 */
using UnityEngine;

public class SvDestroyable : SvEntity
{
    [SerializeField] protected ShDestroyable destroyable;

    public SvDestroyable() { }

    public virtual void Damage(DamageIndex type, float amount, ShPlayer attacker, Collider collider)
    {
        if (destroyable.IsDead())
            return;

        destroyable.health -= amount;
        if (destroyable.health <= 0f)
        {
            destroyable.ShDie();
        }
    }

    public virtual void Heal(float amount)
    {
        if (!destroyable.IsDead())
            destroyable.health = Mathf.Min((destroyable.health + amount), destroyable.maxStat);
    }
}
