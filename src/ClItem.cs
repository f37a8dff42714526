/*
 * Client-side item behaviour for inventory buttons. InitializeButton must run first: it stores the
 * button info, takes the current menu as an InventoryMenu and strips extra parts from the entity.
 * The tests then choose which actions appear from the button type and the trade lock. Every move
 * ends in the menu's GiveAmount or TakeAmount, with this item's index and a count of one, of all,
 * or of an amount picked on a panel.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;

public abstract class ClItem : ClEntity
{
    /// <summary>
    /// Stays null until InitializeButton runs. A null value marks a world object rather than a
    /// button, which is what CollectableTest checks.
    /// </summary>
    [NonSerialized] public ItemInfo buttonInfo;
    [NonSerialized] public InventoryMenu inventoryMenu;

    protected ClItem() { }

    public void SetLayer(int layer)
    {
        foreach (Renderer renderer in entity.renderers)
        {
            renderer.gameObject.layer = layer;
        }
    }

    public override void RefreshActions()
    {
        base.RefreshActions();
        actions.Add(new Action("Remove One", RemoveTest, RemoveOneAction));
        actions.Add(new Action("Remove All", RemoveTest, RemoveAllAction));
        actions.Add(new Action("Remove X", RemoveTest, RemoveXAction));

        actions.Add(new Action("Take One", TakeTest, TakeOneAction));
        actions.Add(new Action("Take All", TakeTest, TakeAllAction));
        actions.Add(new Action("Take X", TakeTest, TakeXAction));

        // Sell and buy reuse the give and take calls; only their tests differ, by button type.
        actions.Add(new Action("Sell One", SellTest, RemoveOneAction));
        actions.Add(new Action("Sell All", SellTest, RemoveAllAction));
        actions.Add(new Action("Sell X", SellTest, RemoveXAction));

        actions.Add(new Action("Buy One", BuyTest, TakeOneAction));
        actions.Add(new Action("Buy All", BuyTest, TakeAllAction));
        actions.Add(new Action("Buy X", BuyTest, TakeXAction));

        actions.Add(new Action("Get Item Value", GetItemValueTest, GetItemValueAction));
        actions.Add(new Action("Collect", CollectableTest, CollectAction));
    }

    void GiveAmount(int count)
    {
        inventoryMenu.GiveAmount(entity.index, count);
    }

    void TakeAmount(int count)
    {
        inventoryMenu.TakeAmount(entity.index, count);
    }

    public void InitializeButton(ItemInfo buttonInfo)
    {
        this.buttonInfo = buttonInfo;
        // The cast throws InvalidCastException if the open menu is not an InventoryMenu.
        inventoryMenu = (InventoryMenu)buttonInfo.manager.clManager.currentMenu;
        entity.DestroyExtras();
    }

    //Testing
    protected bool ButtonTest()
    {
        return buttonInfo != null;
    }

    protected bool CollectableTest()
    {
        // Furniture is never offered for collection.
        return buttonInfo == null && !(entity is ShFurniture);
    }

    protected bool RemoveTest()
    {
        return ButtonTest() && buttonInfo.type == ButtonType.Mine && !buttonInfo.myPlayer.lockedTrade;
    }

    protected bool TakeTest()
    {
        return ButtonTest() && buttonInfo.type == ButtonType.Others && !buttonInfo.myPlayer.lockedTrade;
    }

    protected bool SellTest()
    {
        // The money item itself is never offered for selling, buying or valuing.
        return ButtonTest() && buttonInfo.invItem.item.index != buttonInfo.manager.money.index && buttonInfo.type == ButtonType.Sellable;
    }

    protected bool BuyTest()
    {
        return ButtonTest() && buttonInfo.invItem.item.index != buttonInfo.manager.money.index && buttonInfo.type == ButtonType.Buyable;
    }

    //Calls
    protected void RemoveOneAction()
    {
        GiveAmount(1);
    }

    protected void RemoveAllAction()
    {
        // All means the full count on this button's inventory entry.
        GiveAmount(buttonInfo.invItem.count);
    }

    protected void RemoveXAction()
    {
        // Opens an amount panel. The chosen count is applied only when the panel calls
        // RemoveXButton, which also closes the panel.
        inventoryMenu.AmountPanel(RemoveXButton);
    }

    protected void RemoveXButton()
    {
        GiveAmount(inventoryMenu.GetCurrentAmount());
        inventoryMenu.DestroyAmountPanel();
    }

    protected void TakeOneAction()
    {
        TakeAmount(1);
    }

    protected void TakeAllAction()
    {
        TakeAmount(buttonInfo.invItem.count);
    }

    protected void TakeXAction()
    {
        inventoryMenu.AmountPanel(TakeXButton);
    }

    protected void TakeXButton()
    {
        TakeAmount(inventoryMenu.GetCurrentAmount());
        inventoryMenu.DestroyAmountPanel();
    }

    protected bool GetItemValueTest()
    {
        return ButtonTest() && buttonInfo.invItem.item.index != buttonInfo.manager.money.index && buttonInfo.type == ButtonType.Sellable;
    }

    protected void GetItemValueAction()
    {
        buttonInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.GetItemValue, new object[] { entity.index });
    }
}
