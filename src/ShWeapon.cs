/*
 * Damages what it hits. HitCheck narrows the base ray hit to movables and plays their hit effect
 * on clients. HitEffect deals damage of type damageIndex to destroyables, with the user as source;
 * other targets are ignored.
 */
using UnityEngine;

public class ShWeapon : ShHitscan
{
    #region Variables

    public float damage;
    #endregion
    #region Methods

    public override bool HitCheck(out RaycastHit hit)
    {
        if (base.HitCheck(out hit))
        {
            ShMovable movable = hit.collider.GetComponentInParent<ShMovable>();
            if (movable)
            {
                if (manager.isClient)
                    movable.clMovable.PlayHitEffect(hit);
                return true;
            }

        }
        return false;
    }

    public override void HitEffect(ShEntity hitTarget, ShPlayer source, Collider collider)
    {
        ShDestroyable destroyable = hitTarget as ShDestroyable;
        if(destroyable)
            destroyable.svDestroyable.Damage(damageIndex, damage, player, collider);
    }

    #endregion
}
