/// <summary>
/// Lists the other entity's needItem items as Buyable buttons, narrowed to one item index when an
/// item is given. The fourth ItemInfo argument is false only for the money item. GiveAmount and
/// TakeAmount send reliable TransferShop packets with MeToOther or OtherToMe, an item index and an
/// amount.
/// </summary>
public class ShoppingMenu : InventoryMenu {

    protected override void FillOtherItems (ShItem item) {
        foreach (var otherInventoryItem in manager.clManager.myPlayer.otherEntity.myItems.Values) {
            if (!item || otherInventoryItem.item.index == item.index) {
                if (otherInventoryItem.item.needItem) {
                    CreateButton (new ItemInfo (manager, otherPanel, otherInventoryItem, otherInventoryItem.item.index != manager.money.index, ButtonType.Buyable));
                }
            }
        }
    }

    public override void GiveAmount (int index, int amount) {
        manager.clManager.SendToServer (Channel.Reliable, (byte) Packets.TransferShop, DeltaInv.MeToOther, index, amount);
    }

    public override void TakeAmount (int index, int amount) {
        manager.clManager.SendToServer (Channel.Reliable, (byte) Packets.TransferShop, DeltaInv.OtherToMe, index, amount);
    }

}
