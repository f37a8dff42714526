/*
 * Inventory menu whose other panel lists every furniture item at its value. The title shows the
 * count placed in the player's parent apartment against apartmentLimit.
 */
using UnityEngine;
using UnityEngine.UI;

public class FurnitureMenu : InventoryMenu
{
    [SerializeField]
    private Text titleText;

    protected override void FillOtherItems(ShItem item)
    {
        int placed = manager.ApartmentCount(manager.clManager.myPlayer.GetParent());
        titleText.text = "Furniture (" + placed + "/" + manager.apartmentLimit + ")";
        // Red only when over the limit; exactly at it, as in 10/10, stays white.
        if (placed > manager.apartmentLimit)
        {
            titleText.color = Color.red;
        }
        else
        {
            titleText.color = Color.white;
        }

        foreach (ShFurniture furniture in manager.furnitureItems)
        {
            ShInventoryItem invItem = new ShInventoryItem(furniture, 0, furniture.value);
            if (!item || furniture.index == item.index)
            {
                CreateButton(new ItemInfo(manager, otherPanel, invItem, true, ButtonType.Disabled));
            }
        }
    }
}
