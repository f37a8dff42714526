using UnityEngine;

/// <summary>
/// Actions on the entity the main player looks at; ClManager keeps it as currentActionMenu.
/// </summary>
public class EntityActionMenu : ActionMenu
{
    public void InitializeEntityActionMenu(ShManager manager, ShEntity entity)
    {
        // A free cursor to click with; it also stops mouse look while the menu is up.
        manager.clManager.SetCursorLocked(false);
        InitializeActionMenu(manager, entity.clEntity);
    }

    protected override void CloseActionMenu()
    {
        manager.clManager.DestroyActionMenu();
    }

    /// <summary>
    /// However it is closed, the cursor locks again unless a menu still needs it.
    /// </summary>
    private void OnDestroy()
    {
        if (!manager.clManager.currentMenu)
        {
            manager.clManager.SetCursorLocked(true);
        }
    }
}
