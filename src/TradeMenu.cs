/*
 * Drives the client side of a trade with the local player's otherEntity: it lists both offers,
 * sends item moves and the confirm and finalize steps to the server, and opens buttons as the
 * server reports progress. Finalize needs both the local lockedTrade flag and a report from the
 * partner, in either order, and closes for good once the server accepts the local finalize.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TradeMenu : InventoryMenu
{
    [SerializeField]
    private RectTransform myTradePanel;
    [SerializeField]
    private Button confirmButton;
    [SerializeField]
    private Button finalizeButton;
    [SerializeField]
    private Text partnerStateText;

    private ShPlayer partner;
    private bool otherConfirmed;
    private bool selfFinalized;

    /// <summary>
    /// Finalizing opens only after both sides confirmed.
    /// </summary>
    public override void Initialize(ShManager manager, params object[] args)
    {
        base.Initialize(manager, args);
        // The cast throws unless otherEntity is a ShPlayer; partner is kept for its username in
        // the state text.
        partner = (ShPlayer)manager.clManager.myPlayer.otherEntity;
        finalizeButton.interactable = false;
        partnerStateText.text = partner.username + " is trading";
    }

    /// <summary>
    /// Own offer can be taken back; the partner's offer is only shown.
    /// </summary>
    protected override void FillOtherItems(ShItem item)
    {
        ShPlayer myPlayer = manager.clManager.myPlayer;
        FillTradeItems(myPlayer.tradeItems, myTradePanel, ButtonType.Others, item);
        FillTradeItems(myPlayer.otherEntity.tradeItems, otherPanel, ButtonType.Disabled, item);
    }

    private void FillTradeItems(Dictionary<int, ShInventoryItem> items, RectTransform panel, ButtonType type, ShItem item)
    {
        foreach (ShInventoryItem tradeItem in items.Values)
        {
            // When item is missing (Unity's bool check is false), every entry is listed; otherwise
            // only entries with the same item index. Entries whose needItem is false are never
            // listed.
            if ((!item || tradeItem.item.index == item.index) && tradeItem.item.needItem)
            {
                CreateButton(new ItemInfo(manager, panel, tradeItem, false, type));
            }
        }
    }

    public override void GiveAmount(int index, int amount)
    {
        // Giving moves an amount from the own inventory into the own offer, and TakeAmount moves
        // it back; only the DeltaInv direction differs.
        manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.TransferTrade, DeltaInv.MeToTrade, index, amount);
    }

    public override void TakeAmount(int index, int amount)
    {
        manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.TransferTrade, DeltaInv.TradeToMe, index, amount);
    }

    /// <summary>
    /// Confirming locks the own offer.
    /// </summary>
    public void ConfirmTrade()
    {
        manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.ConfirmTrade);
        manager.clManager.myPlayer.lockedTrade = true;
        confirmButton.interactable = false;
        // Finalize opens here only if the partner's report came first; otherwise UnlockButtons
        // opens it later.
        finalizeButton.interactable = otherConfirmed;
    }

    public void FinalizeTrade()
    {
        manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.FinalizeTrade);
    }

    /// <summary>
    /// The partner confirmed (true) or finalized (false).
    /// </summary>
    public void UnlockButtons(bool confirmed)
    {
        // Set for either call, so a partner who finalized also counts as having confirmed.
        otherConfirmed = true;
        // If the partner reports first, lockedTrade is still false and finalize stays closed until
        // ConfirmTrade opens it; after LockButtons it stays closed.
        finalizeButton.interactable = manager.clManager.myPlayer.lockedTrade && !selfFinalized;
        partnerStateText.text = partner.username + (confirmed ? " confirmed" : " finalized");
    }

    /// <summary>
    /// The server took the own finalize: nothing is left to press.
    /// </summary>
    public void LockButtons()
    {
        selfFinalized = true;
        confirmButton.interactable = false;
        finalizeButton.interactable = false;
    }

    public override void DestroyMenu()
    {
        base.DestroyMenu();
        // Cleared so the next trade starts with an unlocked offer.
        manager.clManager.myPlayer.lockedTrade = false;
    }
}
