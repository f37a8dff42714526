/*
 * Shows one player's pending request as a button labelled with the player's username and the
 * requested item's name, and offers two actions that send that player's ID to the server on the
 * reliable channel: one packet accepts the request and the other denies it.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lists one player's request. The delivery driver accepts or denies it.
/// </summary>
public class ClRequestButton : ClButton {
    [SerializeField]
    Text requestLabel = default;
    [System.NonSerialized]
    public RequestInfo requestInfo = default;
    
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("Accept Request", TrueTest, AcceptAction));
        actions.Add(new Action("Deny Request", TrueTest, DenyAction));
    }
    
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        // The cast throws InvalidCastException unless the ButtonInfo passed in is a RequestInfo.
        this.requestInfo = (RequestInfo)buttonInfo;
        requestLabel.text = requestInfo.player.username + ": " + requestInfo.requestItem.item.itemName;
    }
    
    protected void AcceptAction() {
        requestInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.AcceptRequest, requestInfo.player.ID);
    }
    
    protected void DenyAction() {
        requestInfo.manager.clManager.SendToServer(Channel.Reliable, (byte)Packets.DenyRequest, requestInfo.player.ID);
    }
}
