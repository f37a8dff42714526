/*
 * Base for two-panel item menus. Initialize caches the local player and spawns the inventory view;
 * the base fill then adds buttons for the player's own items, and the subclass fills the other
 * panel. An optional ShItem argument limits clearing and filling to that item's index, so one item
 * can be refreshed without rebuilding the rest. Closing tells the server to stop the inventory and
 * clears the trade lists.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public abstract class InventoryMenu : ListMenu
{
    [SerializeField]
    protected RectTransform otherPanel;
    [SerializeField]
    private GameObject myInventoryPrefab;
    [SerializeField]
    private GameObject amountPanel;
    [SerializeField]
    protected ButtonType myButtonType;

    private ShPlayer myPlayer;
    private MyInventory myInventory;
    private AmountPanel currentAmountPanel;

    public virtual void GiveAmount(int index, int amount) { }
    public virtual void TakeAmount(int index, int amount) { }
    protected abstract void FillOtherItems(ShItem item);

    public override void ClearButtons(params object[] args)
    {
        ShItem item;
        if (args.Length > 0)
        {
            // A non-ShItem argument becomes null through the as cast, which then clears every
            // button.
            item = args[0] as ShItem;
        }
        else
        {
            item = null;
        }

        for (int i = buttonList.Count - 1; i >= 0; --i)
        {
            ClButton button = buttonList[i];
            if (item)
            {
                ClItemButton itemButton = button as ClItemButton;
                if (!itemButton || itemButton.itemInfo.invItem.item.index != item.index)
                {
                    continue;
                }
            }
            Destroy(button.gameObject);
            buttonList.RemoveAt(i);
        }
    }

    public void UpdateWeightText()
    {
        // Example: weight 12 with limit 10 shows "12/10kg" in red.
        myInventory.weightText.text = myPlayer.weight + "/" + myPlayer.weightLimit + "kg";
        if (myPlayer.weight > myPlayer.weightLimit)
        {
            myInventory.weightText.color = Color.red;
        }
        else
        {
            myInventory.weightText.color = Color.white;
        }
    }

    public override void FillButtons(params object[] args)
    {
        ShItem item;
        if (args.Length > 0)
        {
            item = args[0] as ShItem;
        }
        else
        {
            item = null;
        }

        UpdateWeightText();
        foreach (ShInventoryItem invItem in myPlayer.myItems.Values)
        {
            if (!item || invItem.item.index == item.index)
            {
                // Items whose needItem is false get no button.
                if (invItem.item.needItem)
                {
                    CreateButton(new ItemInfo(manager, myInventory.myInventoryPanel, invItem, false, myButtonType));
                }
            }
        }
        // The subclass receives the same filter item, or null for a full fill.
        FillOtherItems(item);
    }

    public override void Initialize(ShManager manager, params object[] args)
    {
        myPlayer = manager.clManager.myPlayer;
        // The view must exist before base.Initialize, which fills buttons into
        // myInventory.myInventoryPanel and sets its weight text.
        GameObject myInventoryObject = Instantiate(myInventoryPrefab, transform, false);
        myInventory = myInventoryObject.GetComponent<MyInventory>();
        base.Initialize(manager, args);
    }

    public void AmountPanel(UnityAction action)
    {
        // Only one amount panel exists at a time. The action is attached only when the panel is
        // created, so a call while one is open ignores its new action.
        if (!currentAmountPanel)
        {
            GameObject amountObject = Instantiate(amountPanel, transform, false);
            currentAmountPanel = amountObject.GetComponent<AmountPanel>();
            Button okay = currentAmountPanel.okayButton;
            okay.onClick.AddListener(action);
        }
    }

    public int GetCurrentAmount()
    {
        int result;
        // Returns 0 when no panel is open or its text is not an int.
        if (currentAmountPanel && int.TryParse(currentAmountPanel.inputField.text, out result))
        {
            return result;
        }
        else
        {
            return 0;
        }
    }

    public override void DestroyMenu()
    {
        base.DestroyMenu();
        if (manager.clManager.myPlayer.otherEntity)
        {
            myPlayer.otherEntity.myItems.Clear();
            myPlayer.otherEntity.tradeItems.Clear();
        }
        manager.clManager.myPlayer.tradeItems.Clear();
    }

    public override void CloseMenu()
    {
        // StopInventory is sent before the base close runs.
        manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.StopInventory);
        base.CloseMenu();
    }

    public void DestroyAmountPanel()
    {
        if (currentAmountPanel)
        {
            Destroy(currentAmountPanel.gameObject);
            currentAmountPanel = null;
        }
    }
}
