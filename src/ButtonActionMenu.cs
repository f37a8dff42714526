using UnityEngine;

/// <summary>
/// Actions on a list menu button, placed where it was clicked; the list menu holds it as
/// actionMenuObject.
/// </summary>
public class ButtonActionMenu : ActionMenu
{
    public void InitializeButtonActionMenu(ShManager manager, ClActionable actionable, Vector2 position)
    {
        ((RectTransform)transform).anchoredPosition = position;
        InitializeActionMenu(manager, actionable);
    }

    protected override void CloseActionMenu()
    {
        Destroy(gameObject);
    }
}
