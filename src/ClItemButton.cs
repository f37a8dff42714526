/*
 * Shows one inventory item with its texture, name, count and weight, plus an extra label showing
 * either a value or "Equipable". Each button is renamed to its item's sort index, which keeps the
 * buttons in order. The action menu lists the actions of a ClItem spawned from the item's prefab.
 * Selecting the button also closes the inventory amount panel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ClItemButton : ClButton {
    [SerializeField]
    RawImage image = default;
    [SerializeField]
    Text nameLabel = default;
    [SerializeField]
    Text weightLabel = default;
    [SerializeField]
    Text extraLabel = default;
    [SerializeField]
    Text countLabel = default;
    public ItemInfo itemInfo;
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        this.itemInfo = (ItemInfo)buttonInfo;
        //Set Position by Sort Index
        int position = 0;
        // The GameObject name becomes the sort index, so later buttons can parse it back from each
        // sibling.
        name = itemInfo.invItem.item.sortIndex.ToString();//Sort by Type
        // Counts siblings with a smaller index until the first one with an equal or larger index,
        // which keeps the list ascending: siblings 1, 3, 5 and a new index of 4 give position 2.
        foreach (Transform sibling in buttonInfo.parent) {
            if (int.Parse(sibling.name) >= int.Parse(name)) {
                break;
            }
            position++;
        }
        buttonTransform.SetSiblingIndex(position);
        
        var item = itemInfo.invItem.item;
        //Set Texture
        if (item.texture) {
            image.texture = item.texture;
        }
        //Set Item Label
        if (itemInfo.invItem.item.illegal) {
            nameLabel.color = Color.yellow;//Set label text color
        }
        nameLabel.text = item.itemName;//Set label text
        
        if (itemInfo.invItem.count > 0) {//Activate if not money
            countLabel.text = itemInfo.invItem.count.ToString();
            //Set Weight Label
            weightLabel.text = item.weight.ToString() + " kg";
        }
        
        //Set Extra Label
        if (itemInfo.showValue) {
            // Showing a value takes priority over the Equipable label.
            extraLabel.text = "$" + itemInfo.invItem.currentValue.ToString();
        } else if (itemInfo.invItem.count > 0 && itemInfo.invItem.item is ShEquipable && !(itemInfo.invItem.item is ShPlaceable)) {
            // Only held equipables that are not placeables get this label.
            extraLabel.text = "Equipable";
        }
    }
    
    protected override ClActionable GetTargetActionable() {
        var itemInfo = (ItemInfo)buttonInfo;
        // A copy of the item prefab is spawned under this button so its ClItem can supply
        // item-specific actions. RefreshActions runs after InitializeButton has handed the copy
        // the item info.
        GameObject newItemObject = Instantiate(itemInfo.invItem.item.gameObject, transform);
        ClItem clItem = newItemObject.GetComponent<ClItem>();
        clItem.InitializeButton(itemInfo);
        clItem.RefreshActions();
        return clItem;
    }
    
    public override void OnSelect(BaseEventData eventData) {
        (currentMenu as InventoryMenu).DestroyAmountPanel();
        // The amount panel is closed before the base method closes the action menu.
        base.OnSelect(eventData);
    }
}
