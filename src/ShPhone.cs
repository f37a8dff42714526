/*
 * Opens a menu instead of hitting anything. The server always passes HitCheck, a client passes
 * only when no menu is open, and HitComplete shows the menu only for the local main player.
 */
using UnityEngine;

public class ShPhone : ShUsable
{
    #region Variables

    [SerializeField]
    protected GameObject menu = null;

    #endregion
    #region Methods

    public override bool HitCheck(out RaycastHit hit)
    {
        hit = new RaycastHit();
        if (manager.isServer)
            return true;
        return !manager.clManager.currentMenu;
    }

    protected override void HitComplete(RaycastHit hit)
    {
        if (player.IsClientMain())
        {
            manager.clManager.ShowMenu(menu);
        }
    }

    #endregion
}
