/*
 * Adds an Access ATM action to the entity's inherited actions. Choosing it asks the server for ATM
 * access, but only while the local player's wanted level is zero.
 */
using UnityEngine;

public class ClATM : ClEntity {
    public override void RefreshActions() {
        base.RefreshActions();
        
        actions.Add(new Action("Access ATM", TrueTest, AccessATMAction));
    }
    
    protected void AccessATMAction() {
        if (clManager.myPlayer.wantedLevel == 0) {
            clManager.SendToServer(Channel.Reliable, (byte)Packets.AccessATM, new object[] { entity.ID });
        } else {
            clManager.ShowGameMessage("Criminal Activity: Account Locked");
        }
    }
}
