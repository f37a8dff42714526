/*
 * Lists one requestable item: Initialize keeps the RequestItemInfo and labels the button with its
 * item's name, and RefreshActions adds a Request action that calls RequestAdd on that entry.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lists one item that can be requested. Its only action asks for it.
/// </summary>
public class ClRequestItemButton : ClButton {
    [SerializeField]
    Text requestItemLabel = default;
    [System.NonSerialized]
    public RequestItemInfo requestItemInfo = default;
    
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("Request", TrueTest, RequestAction));
    }
    
    public override void Initialize(ButtonInfo buttonInfo) {
        base.Initialize(buttonInfo);
        // The cast needs a RequestItemInfo; any other ButtonInfo throws InvalidCastException here.
        this.requestItemInfo = (RequestItemInfo)buttonInfo;
        requestItemLabel.text = requestItemInfo.requestItem.item.itemName;
    }
    
    protected void RequestAction() {
        requestItemInfo.requestItem.RequestAdd();
    }
}
