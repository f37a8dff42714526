/*
 * Limits placement to grass-tagged surfaces and passes growTime as an extra argument to
 * AddNewEntity. The rest follows ShPlaceable's placement checks and ammo use.
 */
using UnityEngine;

public class ShSeed : ShPlaceable
{
    #region Variables

    [SerializeField]
    private float growTime;
    #endregion
    #region Methods

    protected override bool CanPlace()
    {
        return base.CanPlace() && hitPoint.collider.CompareTag(manager.grassTag);
    }

    protected override void HitComplete(RaycastHit hit)
    {
        if (ValidPlacement())
        {
            manager.svManager.AddNewEntity(placeableEntity, player.GetPlace(), hit.point, Quaternion.LookRotation(-player.GetPositionT().forward), false, growTime);
            RemoveAmmo(true);
        }
    }
    #endregion
}
