/*
 * Blocks zooming while the gun is reloading; otherwise the inherited zoom checks apply.
 */
using UnityEngine;

public class ClGun : ClWeapon
{
    #region Variables
    [SerializeField]
    protected ShGun gun = null;
    #endregion
    #region Methods
    public override void StartZoom()
    {
        if (gun.reloading)
            return;
        base.StartZoom();
    }
    #endregion
}
