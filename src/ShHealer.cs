using UnityEngine;

/// <summary>
/// Hitscan healer; with canRevive set it also revives incapacitated players.
/// </summary>
public class ShHealer : ShHitscan
{
	#region Variables

	public bool canRevive = false;
    public float healAmount;
    #endregion
    #region Methods

    /// <summary>
    /// Only colliders on the player layer count as hits.
    /// </summary>
    public override bool HitCheck(out RaycastHit hit)
    {
        if (base.HitCheck(out hit))
            return hit.collider.gameObject.layer == LayerIndex.playerLayer;
        return false;
    }

    /// <summary>
    /// A reviver brings an incapacitated target back; otherwise it deals 1 damage, then heals if
    /// health is below max.
    /// </summary>
    public override void HitEffect(ShEntity hitTarget, ShPlayer source, Collider collider)
    {
		if (player.IsDead()) return;

        ShPlayer targetPlayer = hitTarget as ShPlayer;
        if (targetPlayer)
        {
            if (canRevive)
            {
                if (targetPlayer.GetStance() == StanceIndex.KnockedOut)
                {
                    targetPlayer.StartCoroutine(targetPlayer.svPlayer.Recover());

					// A paramedic earns 250 per revive.
					if (player.job.jobIndex == JobIndex.Paramedic)
						player.TransferMoney(DeltaInv.AddToMe, 250);
                }
                else
                {
                    targetPlayer.svPlayer.Damage(damageIndex, 1, player, collider);
                }
            }

            if (targetPlayer.health < targetPlayer.maxStat)
            {
                targetPlayer.svPlayer.Heal(healAmount);

				// Only non-reviving healers use up one ammo item per heal and pay a paramedic a reward
				// of 120.
				if (!canRevive)
				{
					player.TransferItem(DeltaInv.RemoveFromMe, ammoItem.index, 1);

					if (player.job.jobIndex == JobIndex.Paramedic)
						player.TransferMoney(DeltaInv.AddToMe, 120);
				}
            }
        }
    }
    #endregion
}
