/// <summary>
/// Lists the other entity's needItem items, filtered by the given item's index when one is passed.
/// Taking an amount of an item index sends the server a reliable TransferSearch packet with
/// StealFromOther.
/// </summary>
public class SearchingMenu : InventoryMenu {

    protected override void FillOtherItems (ShItem item) {
        foreach (var otherInventoryItem in manager.clManager.myPlayer.otherEntity.myItems.Values) {
            if (!item || otherInventoryItem.item.index == item.index) {
                if (otherInventoryItem.item.needItem) {
                    CreateButton (new ItemInfo (manager, otherPanel, otherInventoryItem, false, ButtonType.Others));
                }
            }
        }
    }

    public override void TakeAmount (int index, int amount) {
        manager.clManager.SendToServer (Channel.Reliable, (byte) Packets.TransferSearch, DeltaInv.StealFromOther, index, amount);
    }

}
