public class ViewMenu : InventoryMenu {

    /// <summary>
    /// Shows the inspected entity's needItem entries, limited to item's index when one is given.
    /// </summary>
    protected override void FillOtherItems (ShItem item) {
        foreach (var inventoryItem in manager.clManager.myPlayer.otherEntity.myItems.Values) {
            if (!item || inventoryItem.item.index == item.index) {
                if (inventoryItem.item.needItem) {
                    CreateButton (new ItemInfo (manager, otherPanel, inventoryItem, false, ButtonType.Others));
                }
            }
        }
    }

    /// <summary>
    /// Give and take map to the server's Grab and Drop inspection actions.
    /// </summary>
    public override void GiveAmount (int index, int amount) {
        manager.clManager.SendToServer (Channel.Reliable, (ushort) NetworkTags.Inspection, (byte) InspectionPlayerAction.Grab, index, amount);
    }

    public override void TakeAmount (int index, int amount) {
        manager.clManager.SendToServer (Channel.Reliable, (ushort) NetworkTags.Inspection, (byte) InspectionPlayerAction.Drop, index, amount);
    }

}
