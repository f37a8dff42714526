/*
 * Throws an entity. Use requires ammo, and HitCheck always succeeds. On the server, HitComplete
 * spawns thrownEntity two units ahead of the player's origin along its aim and records the
 * thrower. A physical player then loses ammo and, after one second, re-equips this item if ammo
 * remains, or else is switched to hands.
 */
using UnityEngine;
using System.Collections;

public class ShProjectile : ShUsable
{
    #region Variables
    public GameObject thrownEntity;
    #endregion
    #region Methods
    public override bool CanUse()
    {
        if (!base.CanUse())
            return false;
        return player.HaveAmmo(this);
    }

    public override bool HitCheck(out RaycastHit hit)
    {
        hit = new RaycastHit();
        return true;
    }

    protected override void HitComplete(RaycastHit hit)
	{
        if(manager.isServer)
        {
            ShThrown thrown = manager.svManager.AddNewEntity(thrownEntity, player.GetPlace(), player.GetOrigin() + player.GetRotationT().forward * 2, player.originT.rotation, false) as ShThrown;
            thrown.svThrown.thrower = player;
        }

        if(player.IsPhysical())
        {
            RemoveAmmo(false);
            StartCoroutine(ResetWeapon());
        }
    }

    IEnumerator ResetWeapon()
    {
        yield return new WaitForSeconds(1);
        if (player.HaveAmmo(this))
        {
            if(manager.isServer)
                player.SetEquipable(this.index);
            else
                player.clPlayer.ClSetEquipable(this.index);
        }
        else
            player.svPlayer.SvSetEquipable(manager.hands.index);
    }
    #endregion
}
