/*
 * Restrains players. HitCheck passes only for a player who is not handcuffed. HitEffect spends one
 * ammo item and arrests the target. Arresting an officer with no wanted level adds Obstruction to
 * the user; otherwise, a serverside police user starts the target's jail placement.
 */
using UnityEngine;

public class ShRetainer : ShHitscan
{
    #region Methods
    
    public override bool HitCheck(out RaycastHit hit)
    {
        if (base.HitCheck(out hit))
        {
            ShPlayer targetPlayer = hit.collider.GetComponentInParent<ShPlayer>();
            return targetPlayer && !targetPlayer.IsHandcuffed();
        }
        return false;
    }

    public override void HitEffect(ShEntity hitTarget, ShPlayer source, Collider collider)
    {
        ShPlayer targetPlayer = hitTarget as ShPlayer;
        if (!targetPlayer)
            return;
		
        player.TransferItem(DeltaInv.RemoveFromMe, ammoItem.index, 1);

        targetPlayer.svPlayer.Arrest();

        if(targetPlayer.IsPolice() && targetPlayer.wantedLevel == 0)
            player.svPlayer.SvAddCrime(CrimeIndex.Obstruction);
		else if (player.svPlayer.IsServerside() && player.IsPolice())
			targetPlayer.svPlayer.DelayPlaceInJailCaller(player);
    }
    #endregion
}
