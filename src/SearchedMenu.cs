/// <summary>
/// Lists the local player's tradeItems that have needItem set as disabled buttons, limited to the
/// given item's index when one is passed.
/// </summary>
public class SearchedMenu : InventoryMenu {

    protected override void FillOtherItems (ShItem item) {
        foreach (var otherInventoryItem in manager.clManager.myPlayer.tradeItems.Values) {
            if (!item || otherInventoryItem.item.index == item.index) {
                if (otherInventoryItem.item.needItem) {
                    CreateButton (new ItemInfo (manager, otherPanel, otherInventoryItem, false, ButtonType.Disabled));
                }
            }
        }
    }

}
