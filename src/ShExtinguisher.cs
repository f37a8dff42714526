using UnityEngine;

/// <summary>
/// Hitscan tool that only counts hits on colliders tagged as fire.
/// </summary>
public class ShExtinguisher : ShHitscan
{
    #region Methods

    public override bool HitCheck(out RaycastHit hit)
    {
        if (base.HitCheck(out hit))
            return hit.collider.CompareTag(manager.fireTag);
        return false;
    }

    /// <summary>
    /// Deals 20 damage with no damage type or source to the hit destroyable. A firefighter holding
    /// it is paid 100 per hit.
    /// </summary>
    public override void HitEffect(ShEntity hitTarget, ShPlayer source, Collider collider)
    {
		if (player.IsDead()) return;
        ShDestroyable destroyable = hitTarget as ShDestroyable;

        if (destroyable)
        {
			destroyable.svDestroyable.Damage(DamageIndex.Null, 20, null, null);

			if (player.job.jobIndex == JobIndex.Firefighter)
				player.TransferMoney(DeltaInv.AddToMe, 100);
        }
    }
    #endregion
}
