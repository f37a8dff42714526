/// <summary>
/// Lists the other entity's needItem items as Others buttons, narrowed to one item index when an
/// item is given. Amounts move both ways through reliable TransferView packets that carry a
/// direction, an item index and an amount.
/// </summary>
public class ViewMenu : InventoryMenu {

    protected override void FillOtherItems (ShItem item) {
        foreach (var inventoryItem in manager.clManager.myPlayer.otherEntity.myItems.Values) {
            // With no item given, every needItem entry is listed.
            if (!item || inventoryItem.item.index == item.index) {
                if (inventoryItem.item.needItem) {
                    CreateButton (new ItemInfo (manager, otherPanel, inventoryItem, false, ButtonType.Others));
                }
            }
        }
    }

    /// <summary>
    /// Give and take map to the server's MeToOther and OtherToMe moves.
    /// </summary>
    public override void GiveAmount (int index, int amount) {
        manager.clManager.SendToServer (Channel.Reliable, (byte) Packets.TransferView, DeltaInv.MeToOther, index, amount);
    }

    public override void TakeAmount (int index, int amount) {
        manager.clManager.SendToServer (Channel.Reliable, (byte) Packets.TransferView, DeltaInv.OtherToMe, index, amount);
    }

}
