/*
 * Server explosion that, when destroyed, deals its damage over its range, credited to the thrower,
 * before the base destroy.
 */
using UnityEngine;

public class SvExplosion : SvThrown
{
    [SerializeField] protected float damage;
    [SerializeField] protected float range;

    public SvExplosion() { }

    public override void Destroy()
    {
        ExplosionDamage(range, damage, false, thrower);
        base.Destroy();
    }
}
