/*
 * Inventory menu whose other panel lists what the local player has equipped and worn, with armor
 * shown as a rounded-up percent. DropInventory sends a drop request and then destroys the menu.
 */
using UnityEngine;
using UnityEngine.UI;

public class EquipmentMenu : InventoryMenu
{
    [SerializeField]
    private Text armorText;

    /// <summary>
    /// Skips InventoryMenu.CloseMenu, so closing sends no StopInventory packet.
    /// </summary>
    public override void CloseMenu()
    {
        DestroyMenu();
    }

    public void DropInventory()
    {
        manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.Drop);
        DestroyMenu();
    }

    protected override void FillOtherItems(ShItem item)
    {
        // Example: an armorLevel of 42.1 shows "Armor: 43%".
        armorText.text = "Armor: " + Mathf.CeilToInt(manager.clManager.myPlayer.armorLevel).ToString() + "%";
        foreach (ShEquipable eq in manager.clManager.myPlayer.clPlayer.equipable)
        {
            if (!item || eq.index == item.index)
            {
                if (eq.needItem)
                {
                    CreateButton(new ItemInfo(manager, otherPanel, new ShInventoryItem(eq, 0, 0), false, ButtonType.Equipped));
                }
            }
        }
        foreach (ShWearable wear in manager.clManager.myPlayer.curWearables)
        {
            // Empty wearable slots are skipped, and only pieces with needItem set get a button.
            if (wear)
            {
                if (!item || wear.index == item.index)
                {
                    if (wear.needItem)
                    {
                        CreateButton(new ItemInfo(manager, otherPanel, new ShInventoryItem(wear, 0, 0), false, ButtonType.Equipped));
                    }
                }
            }
        }
    }
}
